/*
 * Holds a forest name and the time it entered the blacklist; as a struct with setters, each copy
 * changes independently.
 */
using System;

namespace Obrotro.DirectoryServices.ActiveDirectory
{
    public struct DeadForestNode
    {
        public DeadForestNode(string forestName, DateTime timeEnterBlacklist)
        {
            ForestName = forestName;
            TimeEnterBlacklist = timeEnterBlacklist;
        }

        public string ForestName { get; set; }

        public DateTime TimeEnterBlacklist { get; set; }
    }
}

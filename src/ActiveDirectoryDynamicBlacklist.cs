/*
 * Keeps one process-wide list of forest names judged dead, each stamped with the UTC time it was
 * added. Lookups take the shared read lock and every change takes the exclusive write lock, so
 * lookups can run together while an add or removal runs alone. Names are matched
 * case-insensitively throughout. Nothing expires an entry by itself: it stays until
 * removeOverdueNodeFromBlacklist drops it by age or removeNodeFromBlacklist drops it by name.
 * Exceptions inside each operation are swallowed, and the lock is still released in finally.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using Dravenor.Utilities.Common;
using Dravenor.Utilities.Utils;

namespace Obrotro.DirectoryServices.ActiveDirectory
{
    public class ActiveDirectoryDynamicBlacklist
    {
        // Mark the volatile keyword in case of memory write bug which will cause
        // other threads to read the empty default value even if the object is initialized
        private static volatile ActiveDirectoryDynamicBlacklist instance;
        /// <summary>
        /// When true, adds and removals are written to ADBlacklistLogger; lookups are never logged.
        /// </summary>
        private bool isDebug = false;
        /// <summary>
        /// Guards every read and write of deadForestBlacklist, because a List is not synchronized
        /// on its own.
        /// </summary>
        private readonly ReaderWriterLockSlim readWriteLock = new ReaderWriterLockSlim();
        private List<DeadForestNode> deadForestBlacklist = new List<DeadForestNode>();
        // Logger
        private ILogger adBlacklistLogger = new NullLogger();

        private ActiveDirectoryDynamicBlacklist()
        {
        }

        // Static objects to assist in thread synchronization
        private static readonly object lockHelperStaticObject = new Object();

        /// <summary>
        /// Each log site checks this for null, so assigning null turns logging off instead of
        /// throwing.
        /// </summary>
        public ILogger ADBlacklistLogger
        {
            get { return this.adBlacklistLogger; }
            set { this.adBlacklistLogger = value; }
        }

        public Boolean ADBlacklistDebug
        {
            get { return this.isDebug; }
            set { this.isDebug = value; }
        }

        /// <summary>
        /// The outer null check skips the lock once the instance exists; the inner check stops a
        /// thread that waited on the lock from creating a second instance.
        /// </summary>
        public static ActiveDirectoryDynamicBlacklist GetInstance()
        {
            if (instance == null)
            {
                // Synchronization allows for thread protection of the statically-held
                // object which is essential for thread safety.
                lock (lockHelperStaticObject)
                {
                    if (instance == null)
                    {
                        instance = new ActiveDirectoryDynamicBlacklist();
                    }
                }
            }
            return instance;
        }

        /// <summary>
        /// Any exception during the scan is reported as false, so a failed lookup treats the forest
        /// as not blacklisted.
        /// </summary>
        public Boolean IsInDynamicBlacklist(string forestName)
        {
            this.readWriteLock.EnterReadLock();
            try
            {
                return this.deadForestBlacklist.Any(deadForestNode => string.Equals(deadForestNode.ForestName, forestName,
                    StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
            finally
            {
                this.readWriteLock.ExitReadLock();
            }
        }

        public void AddToDynamicBlacklist(string forestName)
        {
            this.readWriteLock.EnterWriteLock();
            try
            {
                // The existence check and the add run under one write lock, so two threads adding
                // the same name cannot both insert it. A name already present keeps its first
                // timestamp, so adding it again does not restart its age.
                bool existedInBlacklist = deadForestBlacklist.Any(deadForestNode => string.Equals(deadForestNode.ForestName, forestName,
                    StringComparison.OrdinalIgnoreCase));
                if (!existedInBlacklist)
                {
                    DateTime enterBlacklistTime = DateTime.UtcNow;
                    deadForestBlacklist.Add(new DeadForestNode(forestName, enterBlacklistTime));

                    if (isDebug && adBlacklistLogger != null)
                    {
                        adBlacklistLogger.AddEvent(MiscUtils.GetCodePath(), "blacklist add Node Forest [" + forestName + "] time [" + enterBlacklistTime + "]");
                    }
                }
            }
            catch
            {
                // nop
            }
            finally
            {
                this.readWriteLock.ExitWriteLock();
            }
        }

        public void removeOverdueNodeFromBlacklist(int timeInMinutes)
        {
            this.readWriteLock.EnterWriteLock();
            try
            {
                // Walks backwards so that RemoveAt only shifts entries already visited. With
                // timeInMinutes 30, an entry 31 minutes old gives 31 > 30 and is removed, while
                // one exactly 30 minutes old stays because the test is strictly greater.
                for (int i = deadForestBlacklist.Count - 1; i >= 0; i--)
                {
                    DeadForestNode deadForestNode = deadForestBlacklist[i];
                    // UtcNow is read for each entry, which matches the UTC stamp set in
                    // AddToDynamicBlacklist.
                    double currentBlackListTime = (DateTime.UtcNow.Subtract(deadForestNode.TimeEnterBlacklist)).TotalMinutes;
                    if (currentBlackListTime > timeInMinutes)
                    {
                        deadForestBlacklist.RemoveAt(i);
                        if (isDebug && adBlacklistLogger != null)
                        {
                            adBlacklistLogger.AddEvent(MiscUtils.GetCodePath(), "blacklist remove overdue Node Forest [" + deadForestNode.ForestName + "] ");
                        }
                    }
                }
            }
            catch
            {
                // nop
            }
            finally
            {
                this.readWriteLock.ExitWriteLock();
            }
        }

        public void removeNodeFromBlacklist(string forestName)
        {
            this.readWriteLock.EnterWriteLock();
            try
            {
                // Removes every match instead of stopping at the first, iterating backwards for
                // the same index reason as the overdue sweep.
                for (int i = deadForestBlacklist.Count - 1; i >= 0; i--)
                {
                    DeadForestNode deadForestNode = deadForestBlacklist[i];
                    if (String.Equals(deadForestNode.ForestName, forestName, StringComparison.OrdinalIgnoreCase))
                    {
                        deadForestBlacklist.RemoveAt(i);

                        if (isDebug && adBlacklistLogger != null)
                        {
                            adBlacklistLogger.AddEvent(MiscUtils.GetCodePath(), "blacklist remove Node Forest [" + deadForestNode.ForestName + "] ");
                        }
                    }
                }
            }
            catch
            {
                // nop
            }
            finally
            {
                this.readWriteLock.ExitWriteLock();
            }
        }
    }
}

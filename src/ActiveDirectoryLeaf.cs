/*
 * Base for directory objects that contain no others: their member list is always empty, and they
 * can report their security identifier.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;

namespace Obrotro.DirectoryServices.ActiveDirectory
{
    public abstract class ActiveDirectoryLeaf : ActiveDirectoryObject
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        internal ActiveDirectoryLeaf(string id,
                                     string cn,
                                     ActiveDirectoryObjectFactory factory)
            : base(id,
                   cn,
                   factory)
        {
        }

        /// <summary>
        /// Returns the sid.
        /// </summary>
        /// <returns> the sid. </returns>
        public SecurityIdentifier Sid
        {
            get
            {
                // Binds on every read, so each access to Sid is a new directory lookup; an object
                // without objectSid raises ArgumentException.
                using (DirectoryEntry de = this.Bind())
                {
                    PropertyValueCollection pvc = de.Properties["objectSid"];

                    if (pvc.Count == 0)
                    {
                        throw new ArgumentException("There's no sid for this ad object.");
                    }

                    // There's only one object sid.
                    return pvc.Cast<byte[]>().First().ToSid();
                }
            }
        }

        /// <summary>
        /// Leaves have no members, so an empty array is returned instead of null.
        /// </summary>
        protected override IReadOnlyCollection<ActiveDirectoryObject> GetMembersInternal()
        {
            return new ActiveDirectoryObject[0];
        }
    }
}

/*
 * Common base for directory objects addressed by a directory path held in Id. Each property that
 * needs directory data binds a new LDAP entry from Id, reads it and disposes it, so nothing is
 * cached between calls. The four abstract HasMember overloads are the receiving half of a double
 * dispatch: a subclass passes itself to a container's overload, which decides membership for that
 * concrete type.
 */
using System;
using System.DirectoryServices;
using System.Security.Principal;
using Dravenor.Utilities.Common;

namespace Obrotro.DirectoryServices.ActiveDirectory
{
    public abstract class ActiveDirectoryObject : DirectoryObject<ActiveDirectoryObject>
    {
        // The primary name of the object in AD.
        private readonly string id = null;
        private readonly string cn = null;
        private readonly ILogger logger = null;
        internal abstract bool HasMember(ActiveDirectoryUser user,
                                         DirectoryServiceLevel level);
        internal abstract bool HasMember(ActiveDirectoryComputer computer,
                                         DirectoryServiceLevel level);
        internal abstract bool HasMember(ActiveDirectoryGroup group,
                                         DirectoryServiceLevel level);
        internal abstract bool HasMember(ActiveDirectoryOu ou,
                                         DirectoryServiceLevel level);

        internal ActiveDirectoryObject(string id,
                                       string cn,
                                       ActiveDirectoryObjectFactory factory)
        {
            // The id must be non-blank because it forms the LDAP path in Bind; cn may be null.
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentNullException(nameof(id));
            }

            if (factory == null)
            {
                throw new ArgumentNullException(nameof(factory));
            }

            this.id = id;
            this.cn = cn;
            this.Factory = factory;
        }

        public string Cn
        {
            get
            {
                return this.cn;
            }
        }

        public override string Id
        {
            get
            {
                return this.id;
            }
        }

        protected ILogger Logger
        {
            get
            {
                return this.logger;
            }
        }

        public Guid Guid
        {
            get
            {
                // Checked before binding, so a disposed object throws instead of querying the
                // directory.
                this.ThrowIfDisposed();

                using (DirectoryEntry de = this.Bind())
                {
                    return de.Guid;
                }
            }
        }

        public string Name
        {
            get
            {
                this.ThrowIfDisposed();

                using (DirectoryEntry de = this.Bind())
                {
                    // Takes only the first value of the name attribute and converts it with
                    // ToString.
                    return de.Properties["name"][0].ToString();
                }
            }
        }

        internal ActiveDirectoryObjectFactory Factory { get; }

        protected override void Dispose(bool disposing)
        {
            // Nothing to do for now.
        }

        /// <summary>
        /// Binds itself and returns a DirectoryEntry instance.
        /// You must dispose the returned DirectoryEntry, when it's done.
        /// </summary>
        /// <returns>A returned DirectoryEntry instance.</returns>
        protected DirectoryEntry Bind()
        {
            return new DirectoryEntry("LDAP://" + this.Id);
        }

        /// <summary>
        /// Binds itself and returns a DirectoryEntry instance.
        /// You must dispose the returned DirectoryEntry, when it's done.
        /// </summary>
        /// <param name="dn"> Binds the given dn. </param>
        /// <returns>A returned DirectoryEntry instance.</returns>
        protected DirectoryEntry Bind(string dn)
        {
            // Reaches another object by its dn, as the group membership checks do for the
            // candidate member.
            return new DirectoryEntry("LDAP://" + dn);
        }

        /// <summary>
        /// The entry is disposed when func returns or throws, so func has to finish reading the
        /// entry before it returns; a lazily evaluated result would outlive the entry.
        /// </summary>
        protected T DoWithDispose<T>(DirectoryEntry entry,
                                     Func<DirectoryEntry, T> func)
        {
            using (entry)
            {
                return func(entry);
            }
        }
    }
}

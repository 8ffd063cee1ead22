/*
 * Builds the wrapper object for a directory entry. Create takes the entry's object classes, either
 * passed in or read from its objectClass attribute, and picks one of four wrapper types by
 * priority. It then calls the creator delegate registered for that type in the constructor's
 * dictionary. Each wrapper receives this factory so it can build further objects, such as an OU's
 * children.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace Obrotro.DirectoryServices.ActiveDirectory
{
    internal sealed class ActiveDirectoryObjectFactory
    {
        private readonly IDictionary<Type, Func<string, string, ActiveDirectoryObject>> _creators;

        public ActiveDirectoryObjectFactory()
        {
            // Keys must match the types GetSchemaTypeFromClasses can return; a returned type with
            // no entry here makes the lookup throw, and Create turns that into null.
            _creators = new Dictionary<Type, Func<string, string, ActiveDirectoryObject>>
                  {
                      { typeof (ActiveDirectoryUser), CreateUser},
                      { typeof (ActiveDirectoryComputer), CreateComputer},
                      { typeof (ActiveDirectoryGroup), CreateGroup},
                      { typeof (ActiveDirectoryOu), CreateOu}
                  };
        }

        public ActiveDirectoryObject Create(string path, string cn, string[] classes)
        {
            try
            {
                using (var entry = new DirectoryEntry("LDAP://" + path))
                {
                    // Classes passed by the caller take precedence; the entry's objectClass values
                    // are read only when classes is null.
                    var type = GetSchemaTypeFromClasses(classes ?? entry.Properties["objectClass"].Cast<string>().ToArray());
                    return _creators[type](path, cn);
                }
            }
            catch (Exception)
            {
            }

            // Reached when binding, classifying or creating fails, since every exception is
            // swallowed and the caller gets null instead.
            return null;
        }

        /// <summary>
        /// Checks run in a fixed order: "group" wins over all others, and an entry listing both
        /// "computer" and "person" becomes a computer rather than a user.
        /// </summary>
        private static Type GetSchemaTypeFromClasses(string[] classes)
        {
            if (classes.Contains("group"))
            {
                return typeof(ActiveDirectoryGroup);
            }

            if (classes.Contains("computer"))
            {
                return typeof(ActiveDirectoryComputer);
            }

            if (classes.Contains("person"))
            {
                return typeof(ActiveDirectoryUser);
            }

            if (classes.Contains("organizationalUnit"))
            {
                return typeof(ActiveDirectoryOu);
            }

            throw new DirectoryServiceException("Failed to identify entry type by object classes: " + string.Join(",", classes));
        }

        private ActiveDirectoryObject CreateUser(string path, string cn)
        {
            return new ActiveDirectoryUser(path, cn, this);
        }

        private ActiveDirectoryObject CreateComputer(string path, string cn)
        {
            return new ActiveDirectoryComputer(path, cn, this);
        }

        private ActiveDirectoryObject CreateGroup(string path, string cn)
        {
            return new ActiveDirectoryGroup(path, cn, this);
        }

        private ActiveDirectoryObject CreateOu(string path, string cn)
        {
            return new ActiveDirectoryOu(path, cn, this);
        }
    }
}

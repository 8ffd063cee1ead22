/*
 * Holds an immutable search query with an optional domain; the query is required, and a domain,
 * when given, must also be non-blank.
 */
using System;

namespace Obrotro.DirectoryServices.ActiveDirectory
{
    public sealed class ActiveDirectorySearchRequest : DirectorySearchRequest
    {
        private readonly string _query;
        private readonly string _domain;

        public ActiveDirectorySearchRequest(string query) 
        {
            // Empty and whitespace-only input are rejected as well as null, all reported as
            // ArgumentNullException.
            if (string.IsNullOrWhiteSpace(query))
            {
                throw new ArgumentNullException(nameof(query));
            }

            _query = query;
        }

        public ActiveDirectorySearchRequest(string query, string domain) : this(query)
        {
            if (string.IsNullOrWhiteSpace(domain))
            {
                throw new ArgumentNullException(nameof(domain));
            }

            _domain = domain;
        }

        public string Query => _query;

        /// <summary>
        /// Null when the single-argument constructor was used.
        /// </summary>
        public string Domain => _domain;
    }
}

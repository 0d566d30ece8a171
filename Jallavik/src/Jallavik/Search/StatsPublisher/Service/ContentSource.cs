/*
 * Carries one settable name string that starts empty when no name is given.
 */
using System;
using System.Web;

namespace Jallavik.Search.StatsPublisher.Service
{
    public class ContentSource
    {
        public ContentSource()
        {
            Name = String.Empty;
        }

        /// <summary>
        /// A null argument is kept as null.
        /// </summary>
        public ContentSource(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
    }
}

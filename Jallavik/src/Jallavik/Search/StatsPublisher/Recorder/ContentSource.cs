/*
 * Carries one settable name string, empty by default.
 */
using System;

namespace Jallavik.Search.StatsPublisher.Recorder
{
    public class ContentSource
    {
        public ContentSource()
        {
            Name = String.Empty;
        }

        /// <summary>
        /// Stores the argument unchanged, so a null name stays null.
        /// </summary>
        public ContentSource(string name)
        {
            Name = name;
        }
        public string Name { get; set; }
    }
}

using System;

namespace PWLib.Tasks
{
    /// <summary>
    /// A named piece of work; whoever holds it calls Run.
    /// </summary>
    public class Task
    {
        public string NameSpace { get; set; }

        public Action Run { get; set; }
    }
}

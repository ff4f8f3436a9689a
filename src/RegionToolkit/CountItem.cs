using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace RegionToolkit
{
    public class CountItem
    {
        public string Name { get; set; } = "";
        public int Count { get; set; } = 0;
        public string Unit { get; set; } = "";
        public List<ObjectId> MarkedObjects { get; set; } = new List<ObjectId>();
        /// <summary>
        /// The time is local and set when the object is constructed, not when it is saved.
        /// </summary>
        public DateTime CreateTime { get; set; } = DateTime.Now;
    }
}

/*
 * Plain data carriers: LoadRequest describes one action on a library family, and LoadResult
 * reports what that action produced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Brasanix.Core;

namespace Brasanix.Module.Library.Engine
{
    /// Одна операция над семейством библиотеки.
    public sealed class LoadRequest
    {
        public FamilyAction Action;
        /// <summary>
        /// Maps onto Action: setting true stores Delete, setting false stores Load and so replaces
        /// any other action; reading it is true only for Delete.
        /// </summary>
        public bool Unload { get { return Action == FamilyAction.Delete; } set { Action = value ? FamilyAction.Delete : FamilyAction.Load; } }
        public string NewName;
        public string Path;
        public string Name;
        public bool PlaceAfterLoad;
        public List<string> TypeNames = new List<string>();
        public bool Overwrite = true;
        public long DocumentId;
    }

    /// Результат операции над семейством.
    public sealed class LoadResult
    {
        public string Name;
        public bool Ok;
        public int TypesLoaded;
        public int Count;
        public string Path = string.Empty;
        /// <summary>
        /// Path and Problem start empty rather than null.
        /// </summary>
        public string Problem = string.Empty;
    }
}

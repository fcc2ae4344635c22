using System;
using Autodesk.Revit.DB;
using Brasanix.Core;

namespace Brasanix.Module.Flex.Engine
{
    /// <summary>
    /// One value probe on one open document: the bookkeeping of which document and type the
    /// probe belongs to and whether it is still running.
    /// </summary>
    public sealed class FlexSession
    {
        public const string Mark = "Флекс:";

        private string _document = string.Empty;
        private string _type = string.Empty;
        private bool _open;

        public bool Open => _open;

        public string Document => _document;

        public string Type => _type;

        /// <summary>
        /// Opens a probe on this document and type. While a probe is already running, only a
        /// request for the same document passes.
        /// </summary>
        public bool Begin(string key, string type)
        {
            if (_open)
            {
                // The same document passes even with a different type, and the stored type stays
                // as it was.
                return string.Equals(_document, key, StringComparison.Ordinal);
            }

            _open = true;
            // A null key or type is stored as empty, so Document and Type are never null.
            _document = key ?? string.Empty;
            _type = type ?? string.Empty;
            BrasanixLog.Write("flex: проба начата на " + _document);
            return true;
        }

        /// <summary>
        /// Resets everything, so the next Begin on any document succeeds.
        /// </summary>
        public void Drop()
        {
            _open = false;
            _document = string.Empty;
            _type = string.Empty;
        }

    }
}

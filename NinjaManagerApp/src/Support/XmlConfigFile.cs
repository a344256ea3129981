using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using NinjaManagerApp;

namespace Support
{
    /// <summary>
    /// Represents the standard C# handler for Xml Files
    /// </summary>
    internal class XmlConfigFile : IDisposable
    {
        #region Properties

        private string FileName { get; set; }

        private XmlDocument Doc { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Constructor
        /// </summary>
        internal XmlConfigFile(string fileName)
        {
            try
            {
                FileName = fileName;
                // A missing file is not reported and leaves Doc null.
                if (!File.Exists(FileName))
                    return;

                // Doc is assigned before Load, so a parse error leaves an empty, non-null
                // document.
                Doc = new XmlDocument();
                Doc.Load(FileName);
            }
            catch (Exception ex)
            {
                // Load errors are shown to the user, not thrown.
                Core.ShowMessage(ex.Message, ResTable.STR_DEBUG_XML_ERROR);
            }
        }

        /// <summary>
        /// The texts of the nodes the XPath selects; none when the file is missing.
        /// </summary>
        internal List<string> GetValues(string xpath)
        {
            if (Doc == null)
                return new List<string>();

            return Doc.SelectNodes(xpath).Cast<XmlNode>().Select(node => node.InnerText).ToList();
        }

        public void Dispose()
        {
        }

        #endregion
    }
}

/*
 * Parses the session list file into a SessionList. Each Session child becomes one id and
 * start-date pair, in document order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using X2Sdk.Models;

namespace X2Sdk.Translators
{
    /// <summary>
    /// Reads /sessions/list.xml, shaped as its sample under stubs/BaseUnit/data.
    /// </summary>
    public class SessionListTranslator
    {
        public SessionList ReadBytes(byte[] data)
        {
            var root = XmlFile.Read(data, "Sessions");
            // Duplicate ids stay as separate pairs. No sorting by date takes place, and an empty
            // Sessions root gives an empty list.
            return new SessionList(root.Elements("Session")
                .Select(e => new KeyValuePair<string, DateTime>(XmlFile.Attribute(e, "id"), XmlFile.Date(e, "startDate")))
                .ToList());
        }
    }
}

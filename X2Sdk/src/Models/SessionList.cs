using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace X2Sdk.Models
{
    /// <summary>
    /// The sessions stored on the base unit: session id and start date.
    /// </summary>
    public class SessionList : ReadOnlyCollection<KeyValuePair<string, DateTime>>
    {
        internal SessionList(IList<KeyValuePair<string, DateTime>> sessions)
            : base(sessions)
        {
        }
    }
}

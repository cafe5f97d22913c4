// Stand-in for the device engine's exception, thrown when a
// wrapper instance cannot be created.
using System;

namespace TELVEVIO.CFPlus.ActiveXWrapper
{
    public class CFActiveXException : Exception
    {
        public CFActiveXException(string message) : base(message)
        {
        }
    }
}

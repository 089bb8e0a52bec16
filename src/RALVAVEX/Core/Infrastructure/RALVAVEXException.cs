/*
 * A business exception that carries only a message.
 */
using System;

namespace RALVAVEX.Core.Infrastructure
{
    /// <summary>
    /// 业务异常
    /// </summary>
    public class RALVAVEXException : Exception
    {
        public RALVAVEXException(string message) : base(message)
        {
        }
    }
}

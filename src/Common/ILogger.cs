/*
 * Declares the two writes a logger offers: plain messages and exceptions.
 */
using System;

namespace Zensaro.Core.Common
{
    public interface ILogger
    {
        void Write(string Message, Category C, Severity S);
        void Write(Exception Ex, Severity S, string Message = "");
    }
}

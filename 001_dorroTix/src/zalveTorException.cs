/*
 * Exception whose integer error code lives under the "Code" key of Exception.Data; the constructor
 * stores it and ExceptionCode unboxes it back to an int.
 */
using System;

namespace dorroTix
{
    public class zalveTorException : Exception
    {
        public  zalveTorException(string message, int code) : base(message) 
        {
            ExceptionCode = code;
        }

        public int ExceptionCode
        {
            get
            {
                if(Data == null)
                    return 0;
                else
                    return (int)Data["Code"];
            }
            set
            {
                Data["Code"] = value;
            }
        }
    }
}

/*
 * An exception that carries two integers besides its message, a code line and a Win32 error
 * number. Both are appended to Message and survive serialization through the matching pair of
 * GetObjectData and the protected constructor.
 */
using System;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Permissions;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Windows;

namespace Zalvovex.Core
{
	[System.Serializable]
	public class DllException : SystemException
	{
        public DllException() { }
        public DllException(string message) : base(message) { }
        public DllException(string message, Exception innerException) : base(message, innerException) { }
        /// <summary>
        /// Reads the two values under the same keys GetObjectData writes. GetInt32 throws if a
        /// stream lacks either key.
        /// </summary>
        protected DllException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
            codeLine = info.GetInt32("codeLine");
            win32Error = info.GetInt32("win32Error");
        }
        public DllException(string message, int codeLineNumber, int win32ErrorNumber)
            : base(message)
        {
            codeLine = codeLineNumber;
            win32Error = win32ErrorNumber;
        }
        int codeLine;
        int win32Error;
        public override string Message
        {
            get
            {
                return base.Message + "Code: " + codeLine + " : " + win32Error;
            }
        }
        public override void GetObjectData(
            SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("codeLine", codeLine);
            info.AddValue("win32Error", win32Error);
        }
	}
}

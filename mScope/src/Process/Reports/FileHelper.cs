/*
 * Removes every character the platform forbids in file names, so on Windows "a/b:c.txt" becomes
 * "abc.txt".
 */
using SELRIVEX.Communication.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NLog;
using System;
using System.IO;

namespace mScope.Process.Reports
{
    public static class FileHelper
    {
        public static string MakeValidFileName(this string fileName)
        {
            return string.Concat(fileName.Split(Path.GetInvalidFileNameChars()));
        }
    }
}

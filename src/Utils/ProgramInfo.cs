/*
 * Reads the assembly title, which SingleInstance uses to name its mutex, its temp file and its
 * window message.
 */
using System;
using System.Reflection;

namespace AssinadorWF.Utils
{
    public static class ProgramInfo
    {
        public static string AssemblyTitle
        {
            get
            {
                var titulo = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute));
                return titulo.Title;
            }
        }
    }
}

/*
 * Echoes each registered exception to the console and keeps it in one static list;
 * registeredExceptions returns that same live list.
 */
using System;
using System.Collections.Generic;

namespace MFS_Companion.Models
{
    class ExceptionService
    {
        private static List<Exception> exceptions = new List<Exception>();

        public static void register(Exception ex)
        {
            Console.Write(ex.ToString());
            exceptions.Add(ex);
        }

        public static List<Exception> registeredExceptions()
        {
            return exceptions;
        }
    }
}

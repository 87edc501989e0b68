/*
 * Plain settable data with no validation; unset strings stay null and AddedDate stays
 * DateTime.MinValue.
 */
using System;
using System.Text.Json;
using System.Windows;

namespace NORROMEX
{
    /// <summary>
    /// A user-saved custom OID.
    /// </summary>
    public class CustomOidEntry
    {
        public string Name { get; set; }
        public string Oid { get; set; }
        public string Syntax { get; set; }
        public DateTime AddedDate { get; set; }
    }
}

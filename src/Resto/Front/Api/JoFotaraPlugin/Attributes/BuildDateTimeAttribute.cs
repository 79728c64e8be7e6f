/*
 * Stores a build date on the assembly as text and turns it into a DateTime each time BuildDateTime
 * is read.
 */
using System;
using System.Globalization;

namespace Resto.Front.Api.JoFotaraPlugin.Attributes
{

    [AttributeUsage(AttributeTargets.Assembly, Inherited = false, AllowMultiple = false)]
    internal sealed class BuildDateTimeAttribute : Attribute
    {
        private readonly string _date;

        /// <summary>
        /// The string must match dd.MM.yyyy exactly, so "05.03.2024" gives 5 March, and any other
        /// text throws FormatException on read.
        /// </summary>
        public DateTime BuildDateTime => DateTime.ParseExact(_date, "dd.MM.yyyy", new CultureInfo("ru-Ru"));

        public BuildDateTimeAttribute(string buildDateTime)
        {
            _date = buildDateTime;
        }
    }
}

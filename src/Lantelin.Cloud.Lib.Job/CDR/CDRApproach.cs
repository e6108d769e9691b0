/*
 * Declares an attribute that tags a property with its field position in a record, its maximum
 * length, and optional separator strings for a field that holds nested subfields.
 */
using System;
using System.Collections.Concurrent;

namespace Lantelin.Cloud.Lib.Job.CDR
{
    public class RecordDetails : System.Attribute
    {
        public int Fieldindex;
        public int Maxlength;
        public string[] separatedChar;

        public RecordDetails(int Fieldindex, int Maxlength, string[] separatedChar = null)
        {
            this.Fieldindex = Fieldindex;
            this.Maxlength = Maxlength;
            this.separatedChar = separatedChar;
        }
    }
}

/*
 * Holds one sheet row from ExcelImport.GetWorkBook2 as cell values keyed by column header text.
 */
using System.Collections.Generic;

namespace MaterialBase
{
    public class CalculationResult2
    {
        private readonly Dictionary<string, object> results = new Dictionary<string, object>();

        public Dictionary<string, object> Values
        {
            get { return results; }
        }
    }
}

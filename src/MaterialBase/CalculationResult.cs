/*
 * Holds one row that ExcelImport.GetCalculationResults reads from a calculation result sheet.
 */
namespace MaterialBase
{
    public class CalculationResult
    {
        public string Class { get; set; }

        public string IFCMaterial { get; set; }

        public string ResultStatus { get; set; }

        public double ResultAbsolute { get; set; }

        public double ResultByVolume { get; set; }

        public string IdData { get; set; }

        public string DataLabel { get; set; }

        /// <summary>
        /// Share of the summed ResultAbsolute in percent, rounded to one decimal. It stays 0 when
        /// that sum is not positive.
        /// </summary>
        public double PercentOfTotal { get; set; }

        public double IntensityQuintile { get; set; }

        public double AbsoluteShareQuintile { get; set; }

        public string Warning { get; set; }

        public bool IsValidThickness { get; set; }
    }
}

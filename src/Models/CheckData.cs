using System.Collections.Generic;

namespace CheckExtractor.Models
{
    /// <summary>
    /// Check fields read from a PDF, each with a confidence score kept under the field's name.
    /// </summary>
    public class CheckData
    {
        public string Micr { get; set; } = "";
        public string Date { get; set; } = "";
        public string Payee { get; set; } = "";
        public string AmountNumeric { get; set; } = "";
        public string AmountWritten { get; set; } = "";
        public string Memo { get; set; } = "";

        public Dictionary<string, float> Confidences { get; } = new();

        public void SetConfidence(string field, float value) => Confidences[field] = value;
    }
}

using System.Collections.Generic;

namespace TransStructures
{
    public static class AshEMVCodes
    {
        /// <summary>
        /// A short name of each batch stage, indexed by DataFinishTransac.
        /// </summary>
        public static readonly List<string> FinishTransacDesc = new List<string>
        {
            "סיום",
            "עדכון פרמטרים",
            "עדכון נתונים",
            "שידור עסקאות",
            "קליטת חסומים",
            "פרמטרים ל PINPAD",
            "עדכון גירסה"
        };
    }
}

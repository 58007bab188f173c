/*
 * Reads boolean settings from the flag dictionary of the shared ERA context.
 * prohibitForwardForUserDefined reads the "ProhibitWhenUserDefined" entry and defaults to true.
 */
using cyviRix.Framework.Context;


namespace cyviRix.Framework.eRARules.JobTask.ERAController
{
    public class ERAForwardLiabilityContext
    {
        private IERAContext _eraContext;
        public IERAContext eraContext { get { return this._eraContext; } set { _eraContext = value; } }
        public const string key = "ProhibitWhenUserDefined";

        /// <summary>
        /// 真する場合ユーザ定義ERA禁止します
        /// </summary>
        public bool prohibitForwardForUserDefined { get { return this.getTrueOrFalseKeyVal(true, ERAForwardLiabilityContext.key); } }

        public ERAForwardLiabilityContext(IERAContext eraContext)
        {
            this._eraContext = eraContext;
        }
        /// <summary>
        /// コンテクストでデフォルト値の定義ことがなければ
        /// キーが認めるか認めないます
        /// </summary>
        /// <param name="defaultValue">認めなければ</param>
        public bool getTrueOrFalseKeyVal(bool defaultValue, string keyValue)
        {
            string val = "";
            // A blank key falls back to "ProhibitWhenUserDefined". A missing, null or empty entry
            // returns defaultValue.
            if (string.IsNullOrWhiteSpace(keyValue)) keyValue = key;
            if (!eraContext.flag.ContainsKey(keyValue)) return defaultValue;
            object obj = eraContext.flag[keyValue];
            if (obj == null) return defaultValue;
            val = obj.ToString();
            if (string.IsNullOrEmpty(val)) return defaultValue;
            // Lowercasing makes the test case-blind: "TRUE" gives true and "False" gives false.
            val = val.ToLower();
            if (val == "true") return true;
            if (val == "false") return false;
            int i;
            // Other text is tried as an integer: "0" gives false, "2" or "-1" gives true, and
            // "yes" returns defaultValue.
            if (!int.TryParse(val, out i)) return defaultValue;
            if (i == 0) return false;
            return true;
        }
    }
}

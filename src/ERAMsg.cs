/*
 * Fills {placeholder} tokens in a message template with property values read from a business
 * object. FormatMsg is the entry point. It calls FormatMsgEx, which finds each token and passes
 * its text to FormatFunction. That method sends tokens starting with DateTime( to FormatDate and
 * all others to FormatValue. FormatValue walks a dotted property path from object to object, and
 * FormatDate formats a value it gets through FormatValue. Any exception is caught in FormatMsg,
 * which then returns the template unchanged.
 */
using System;
using System.Text.RegularExpressions;
using Neo.Core;
using Neo.Core.Util;

namespace cyviRix.Framework.eRARules
{
    public class ERAMsg
    {
        public ERAMsg()
        {
        }

        /// <summary>
        /// Resolves a dotted path such as "CLP.PatientName". The path is split on dots, whitespace
        /// around them is ignored, and short aliases are mapped to property names, giving
        /// ["ERAClaimPaymentInfo","PatientName"]. Each segment is then read from the current
        /// object. An entity result becomes the object for the next segment. The first non-entity
        /// result is returned as text and any later segments are skipped. A null value, a missing
        /// property, or a path that ends on an entity gives "".
        /// </summary>
        protected string FormatValue(string propName, IEntityObject BusinessObject)
        {
            IEntityObject bo = BusinessObject;
            Regex regex = new Regex(@"\s*\.\s*");
            // Only dots split the path, so a segment with a space, such as the "Service Amount"
            // alias, stays whole.
            string[] propNames = regex.Split(propName);

            for (int iCounter = 0; iCounter < propNames.Length; iCounter++)
            {
                if (propNames[iCounter] == "ERA" ||
                    propNames[iCounter] == "BPR")
                {
                    propNames[iCounter] = "ERATransactionSet";
                }
                else if (propNames[iCounter] == "ERASuperbill" ||
                    propNames[iCounter] == "CLP")
                {
                    propNames[iCounter] = "ERAClaimPaymentInfo";
                }
                else if (propNames[iCounter] == "ERAProcedure" ||
                    propNames[iCounter] == "SVC")
                {
                    propNames[iCounter] = "ERAServicePaymentInfo";
                }
                else if (propNames[iCounter] == "ERATransaction" ||
                    propNames[iCounter] == "CAS")
                {
                    propNames[iCounter] = "ERAServiceAdjustment";
                }
                else if (propNames[iCounter] == "Service Amount" ||
                    propNames[iCounter] == "AMT")
                {
                    propNames[iCounter] = "ERAServiceAmount";
                }
            }

            foreach (string s in propNames)
            {
                object obj;
                try
                {
                    // CurrentDate is not read from the object. The current time is returned at
                    // whatever position it appears, because a DateTime is not an entity.
                    if (s == "CurrentDate")
                    {
                        obj = DateTime.Now;
                    }
                    else
                    {
                        obj = ((IGeneralObject)bo).GetProperty(s);
                    }

                    if (obj == null)
                    {
                        return "";
                    }

                    if (obj is IEntityObject)
                    {
                        bo = (IEntityObject)obj;
                    }
                    else
                    {
                        // last
                        return obj.ToString();
                    }
                }
                catch (InvalidPropertyException)
                {
                    // this means that the nested property doesn't exist at the last level.
                    // object is asume to be a valid object, and not found. Break out and return empty string.
                    break;
                }
            }

            return "";
        }

        /// <summary>
        /// Handles "DateTime(key, format)". For "DateTime(ERA.CheckDate, MM/dd/yyyy)", the word
        /// DateTime is removed, the outer parentheses are trimmed and the text is split at the
        /// comma, giving key "ERA.CheckDate" and format "MM/dd/yyyy". With no comma the format is
        /// yyyyMMdd.
        /// </summary>
        protected string FormatDate(string propName, IEntityObject BusinessObject)
        {
            propName = propName.Replace("DateTime", "");
            propName = propName.Trim(new char[] { '(', ')' });

            Regex reg = new Regex(@"\s*\,\s*");
            string[] array = reg.Split(propName);

            string key, format;
            if (array.Length > 1)
            {
                key = array[0].Trim();
                format = array[1].Trim();
            }
            else
            {
                key = propName;
                format = "yyyyMMdd";
            }

            key = FormatValue(key, BusinessObject);
            // An empty or non-date value makes DateTime.Parse throw. FormatMsg catches that
            // exception and returns the whole template unformatted.
            return DateTime.Parse(key).ToString(format);
        }

        protected string FormatFunction(string propName, IEntityObject BusinessObject)
        {
            if (propName.StartsWith("DateTime("))
            {
                return FormatDate(propName, BusinessObject);
            }

            return FormatValue(propName, BusinessObject);
        }

        public string FormatMsgEx(string msg, object BusinessObject)
        {
            if (msg == null)
            {
                return "";
            }

            // A token may contain only letters, digits, spaces and . ( ) , : - /. Braces holding
            // any other character are left as literal text.
            Regex regex = new Regex(@"\{[A-Za-z0-9 .(),:\-\/]+\}");
            MatchCollection matches = regex.Matches(msg);
            if (matches.Count > 0)
            {
                // The object is cast only when a token exists, so a template with no tokens works
                // with any object, including null.
                IEntityObject bo = (IEntityObject)BusinessObject;
                foreach (Match m in matches)
                {
                    string propName = m.Value.Trim(new char[] { '{', '}' });
                    string propValue = FormatFunction(propName, bo);
                    // A token that resolves to "" stays in the message as written. String.Replace
                    // fills every copy of a token at once, so repeated tokens are resolved on the
                    // first match.
                    if (propValue.Length > 0)
                    {
                        msg = msg.Replace(m.Value, propValue);
                    }
                }
            }

            return msg;
        }

        /// <summary>
        /// A new instance is made for each call. Any failure, such as a bad cast or a date parse
        /// error, returns msg as given.
        /// </summary>
        public static string FormatMsg(string msg, object BusinessObject)
        {
            ERAMsg tmp = new ERAMsg();
            try
            {
                return tmp.FormatMsgEx(msg, BusinessObject);
            }
            catch (Exception)
            {
                return msg;
            }
        }
    }
}

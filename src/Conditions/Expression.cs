/*
 * Evaluates a dynamic LINQ filter string, taken from the condition's Expression parameter, against
 * a single ERA business object. EvaluateEx wraps the object in a one-element queryable of its
 * concrete type, so the filter's property names resolve against that type. It then reports whether
 * the object survives the filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;
using System.Linq.Dynamic.Core;

namespace cyviRix.Framework.eRARules.Conditions
{
    internal class Expression : ConditionBase
    {
        /// <summary>
        /// Default Class Constructor
        /// </summary>
        public Expression() : base(false) { }

        /// <summary>
        /// Evaluate the supplied filter against the given object.
        /// </summary>
        /// <param name="BusinessObject">The entity object to use as a seed.</param>
        /// <param name="expression">Filter expression</param>
        /// <returns>True if object matches filter conditions</returns>
        public bool EvaluateEx(object BusinessObject, string expression)
        {
            // Stays null for any type not listed below, including ERAHeader, which makes the
            // result false without parsing the filter.
            IQueryable lst = null;

            if (BusinessObject is ERATransactionSet)
            {
                lst = new List<ERATransactionSet>() { (ERATransactionSet)BusinessObject }.AsQueryable();
            }
            else if (BusinessObject is ERAClaimPaymentInfo)
            {
                lst = new List<ERAClaimPaymentInfo>() { (ERAClaimPaymentInfo)BusinessObject }.AsQueryable();
            }
            else if (BusinessObject is ERAServicePaymentInfo)
            {
                lst = new List<ERAServicePaymentInfo>() { (ERAServicePaymentInfo)BusinessObject }.AsQueryable();
            }
            else if (BusinessObject is ERAServiceAdjustment)
            {
                lst = new List<ERAServiceAdjustment>() { (ERAServiceAdjustment)BusinessObject }.AsQueryable();
            }
            else if (BusinessObject is ERAServiceAmount)
            {
                lst = new List<ERAServiceAmount>() { (ERAServiceAmount)BusinessObject }.AsQueryable();
            }

            if (lst == null)
                return false;

            try
            {
                // Parsing happens here. A bad filter raises ParseException, which is rewrapped
                // below as ERAException carrying the parser's message, while other exceptions pass
                // through unchanged.
                IQueryable matches = lst.Where(expression);

                if (matches == null)
                    return false;

                // The list holds one element, so a count above zero means that object satisfied
                // the filter.
                if (matches.Count() > 0)
                    return true;
            }
            catch (System.Linq.Dynamic.Core.Exceptions.ParseException ex)
            {
                throw new ERAException("Evaluate condition has parse exception of " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Evaluate will return true if the BusinessObject matches the condition expression.
        /// Condition Parameters:
        ///  Expression: Filter expression
        /// </summary>
        public override bool Evaluate(object BusinessObject)
        {
            if (!ValidateDataObject(BusinessObject))
                return false;

            string filter = "";
            try
            {
                // Any failure reading the parameter is reported as a single ERAException and the
                // original exception is dropped. The string that was read is handed to EvaluateEx
                // without further checks.
                filter = GetParameterValue("Expression");
            }
            catch (Exception)
            {
                throw new ERAException("Missing or invalid parameter Expression in condition Evaluate.");
            }

            return EvaluateEx(BusinessObject, filter); 
        }
    }
}

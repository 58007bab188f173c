/*
 * Splits a claim-level payment across the procedures of the claim's superbill and returns the
 * amount for each procedure. CalculateLiabilities must run first: it loads per-procedure balances
 * and then folds in ledger details that are added but not yet saved, filling the shared amts
 * array. GetPmtValues and InsPmtsForTransaction then read that array. GetPmtValues first spreads
 * the payment over the InsBal amounts in proportion, then puts any remainder on PtBal amounts,
 * largest first.
 */
namespace cyviRix.Framework.eRARules.Actions
{
    using cyviRix.Prm.BusinessObject;
	using cyviRix.Prm.BusinessObject.Exceptions;
    using Neo.Core;
    using Neo.Core.Qualifiers;
    using System;
    using System.Collections.Generic;
    using System.Linq;


    class ClaimWeightedCalculations
    {
        #region Local Data
        /// <summary>
        /// Claim payment whose superbill supplies the procedures; a null value is only caught when
        /// CalculateLiabilities runs.
        /// </summary>
        private ERAClaimPaymentInfo _cpi;
		/// <summary>
		/// Holds one row per fetched aggregate. It stays null until CalculateLiabilities runs, so
		/// calling the other members before that throws NullReferenceException.
		/// </summary>
		private dataAmt[] amts;
        #endregion

        #region Construction
        public ClaimWeightedCalculations(ERAClaimPaymentInfo cpi)
        {
            _cpi = cpi;
        }

		public void CalculateLiabilities()
		{
			if (_cpi == null)
			{
                throw new ERAException(string.Format("ApplyClaimLevelCredit:  ClaimWeightedCalculations does not contain a ERAClaimPaymentInfo."));
            }

            Superbill sb =_cpi.Superbill;
			if (sb == null)
			{
                throw new ERAException(string.Format("Apply Claim Level Payment: Claim Payment ({0}) not associated with a superbill.", _cpi.ClaimSubmitterID));
            }

			// The procedure uids gathered here form one IN qualifier, which is reused for both the
			// aggregate fetch and the ledger-detail fetch.
			IEntityObjectList<SuperbillProcedure> sbpList = sb.SuperbillProcedureSuperbill.GetReadOnlyList();

			IFetchSpecification fs = new FetchSpecification();
			DynamicQualifier dq = new DynamicQualifier();

			Guid[] sbpuidList = new Guid[sbpList.Count];
			for (int i = 0; i < sbpList.Count; i++)
			{
				sbpuidList[i] = sbpList[i].SuperbillProcedureUid;
			}
			dq.AppendInCondition("SuperbillProcedureUid", sbpuidList);
			fs.Qualifier = dq.Qualifer;
			IEntityObjectList<AR_ViewSuperbillProcedureAggregate> sbpAggList = new AR_ViewSuperbillProcedureAggregateFactory(_cpi.Context).Find(fs);
			amts = new dataAmt[sbpAggList.Count];
			for (int i = 0; i < sbpAggList.Count; i++)
			{
				// InsBal takes AssignedLiabilityBalance, and PtBal takes whatever part of
				// LiabilityBalance is left over after that.
				amts[i] = new dataAmt(
						i,
						sbpAggList[i].SuperbillProcedureUid,
						sbpAggList[i].AssignedLiabilityBalance,
						sbpAggList[i].LiabilityBalance - sbpAggList[i].AssignedLiabilityBalance);
			}


			AR_LedgerDetailFactory fac_ld = new AR_LedgerDetailFactory(_cpi.Context);
			fs = new FetchSpecification();
			fs.Qualifier = dq.Qualifer;
			foreach (AR_LedgerDetail ld in fac_ld.Find(fs))
			{
				// Only details that are added but not yet saved are counted, so that amounts
				// posted in the current unit of work reach the balances.
				if (ld.RowState == System.Data.DataRowState.Added)
				{
					AR_Ledger.EntryTypes et = ld.Ledger.EntryType;
					if ((et == AR_Ledger.EntryTypes.InsurancePayment) || (et == AR_Ledger.EntryTypes.ERAPayment))
					{
						dataAmt r = amts.FirstOrDefault(s => s.SuperbillProcedureUid == ld.SuperbillProcedureUid);
						if (r != null)
						{
							// A detail with a responsible-party uid goes to the PtBal side. One
							// with Guid.Empty goes to the InsBal side.
							if (ld.AccountResponsiblePartyUid != Guid.Empty)
							{
								r.PtBal += ld.Amount;
							}
							else
							{
								r.InsBal += ld.Amount;
							}

							if (et == AR_Ledger.EntryTypes.InsurancePayment)
							{
								if (ld.AccountResponsiblePartyUid != Guid.Empty)
								{
									// Negating Amount means the transaction totals carry the
									// opposite sign to the balance adjustment above.
									r.PtTransactionAmt += (ld.Amount * -1);
								}
								else
								{
									r.InsTransactionAmt += (ld.Amount * -1);
								}
							}
						}
					}
				}
			}
		}

        public Dictionary<Guid, decimal?> GetPmtValues(decimal ClaimPaymentAmount)
        {
            decimal insSum = 0;
			int indexMax = 0;
			// Finds the row with the largest InsBal; on a tie the first such row wins. That row
			// later absorbs the rounding remainder.
			for (int i = 0; i < amts.Length; i++)
			{
                if (amts[i].InsBal > amts[indexMax].InsBal)
				{
					indexMax = i;
				}
			}

            insSum = amts.Sum(amt => amt.InsBal);
			if (insSum > 0)
			{
				for (int i = 0; i < amts.Length; i++)
				{
					amts[i].Pcts = amts[i].InsBal / insSum;
				}

				for (int i = 0; i < amts.Length; i++)
				{
					// Each share is capped at the row's own InsBal. Math.Round uses banker's
					// rounding to cents.
					amts[i].RetVal = Math.Min(amts[i].InsBal,Math.Round((ClaimPaymentAmount * amts[i].Pcts),2));
				}
				// Example: three rows with InsBal 1 each and a payment of 1.00 give shares of 0.33
				// each. The remainder is 1.00 - 0.99 = 0.01, which goes to row 0.
				Decimal roundingRemainder = Math.Min(ClaimPaymentAmount, insSum);
				for (int i = 0; i < amts.Length; i++)
				{
					roundingRemainder -= amts[i].RetVal ?? 0;
				}
				amts[indexMax].RetVal += roundingRemainder;
			}

			Decimal patAmtRemaining = ClaimPaymentAmount - (amts.Sum(c => c.RetVal) ?? 0);
			if (patAmtRemaining > 0)
			{
				// The sorted copy holds the same object references, so changes made through PtList
				// show up in amts.
				dataAmt[] PtList = amts.OrderByDescending(c => c.PtBal).ToArray();
				for (int i = 0; i < amts.Length; i++)
				{
					Decimal applyAmt = Math.Min(PtList[i].PtBal, patAmtRemaining); 
					if (applyAmt > 0)
					{
						PtList[i].RetVal += applyAmt;
						patAmtRemaining -= applyAmt;
					}
					if (patAmtRemaining <= 0)
					{
						break;
					}
				}
			}

            Dictionary<Guid, decimal?> retValues = new Dictionary<Guid, decimal?>(amts.Length);
			foreach(dataAmt d in amts)
			{
				// Dictionary.Add throws ArgumentException if two rows have the same
				// SuperbillProcedureUid.
				retValues.Add(d.SuperbillProcedureUid, d.RetVal);
			}    


			return retValues;
        }

		public decimal InsPmtsForTransaction
		{
			get
			{
                // Sums the negated InsurancePayment amounts on insurance-side rows; ERAPayment
                // details are not included.
                return amts.Sum(amt => amt.InsTransactionAmt);
			}
		}
        #endregion
        #region Nested Class
        private class dataAmt
        {
			private decimal _InsBal;
			private decimal _ptBal;
			private decimal _Pcts;
			private decimal? _retVal;
			private int _index;
			private Guid _SuperbillProcedureUid;
			private decimal _InsTransactionAmt;
			private decimal _PtTransactionAmt;

			public decimal InsBal
			{
				get
				{
					return _InsBal;
				}
				set
				{
					_InsBal = value;
				}
			}
			public decimal PtBal
			{
				get
				{
					return _ptBal;
				}
				set
				{
					_ptBal = value;
				}
			}
			public decimal Pcts
			{
				get
				{
					return _Pcts;
				}
				set
				{
					_Pcts = value;
				}
			}

			public decimal? RetVal
			{
				get
				{
					return _retVal;
				}
				set
				{
					// When SuperbillProcedureUid is Guid.Empty, every assignment is ignored, so
					// RetVal stays at its initial 0.
					if (_SuperbillProcedureUid != Guid.Empty)
					{
						_retVal = value;
					}
				}
			}

			public int Index
			{
				get
				{
					return _index;
				}
				set
				{
					_index = value;
				}
			}

			public Guid SuperbillProcedureUid
			{
				get
				{
					return _SuperbillProcedureUid;
				}
				set
				{
					_SuperbillProcedureUid = value;
				}
			}

			public decimal InsTransactionAmt
			{
				get
				{
					return _InsTransactionAmt;
				}
				set
				{
					_InsTransactionAmt = value;
				}
			}

			public decimal PtTransactionAmt
			{
				get
				{
					return _PtTransactionAmt;
				}
				set
				{
					_PtTransactionAmt = value;
				}
			}

			public dataAmt(int index,Guid sbpUid, decimal InsBal, decimal ptBal)
			{
				_index = index;
				_InsBal = InsBal;
				_ptBal = ptBal;
				_SuperbillProcedureUid = sbpUid;
				_InsTransactionAmt = 0;
				_PtTransactionAmt = 0;

				_Pcts = 0;
                _retVal = 0;
            }
        
        }
        #endregion
    }
}

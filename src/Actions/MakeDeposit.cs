/*
 * Creates accounts receivable deposits for the payer deposit rows of an ERA transaction set that
 * have no deposit yet or whose deposit is voided. It first requires at least one row, with every
 * row mapped to a payer. It also rejects a reference number already used by a matching payment
 * ledger entry that has not been voided. It then reuses or creates an AR batch by its formatted
 * name and resolves the payment type, reference number and post-dated deposit date from
 * parameters. Finally it creates each deposit, links it to its row and syncs it to the ledger.
 */
#region using
using Neo.Core;
using Neo.Core.Qualifiers;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;
using System;
#endregion

namespace cyviRix.Framework.eRARules.Actions
{
	/// <summary>
	/// IERAAction MakeDeposit implementation
	/// </summary>
	class MakeDeposit : ActionBase
	{
		public MakeDeposit()
			: base(false)
		{
		}
		#region IERAAction Members

		public override bool Execute(object BusinessObject)
		{
			if (logger.IsDebugEnabled)
			{
				logger.Debug("MakeDeposit:  Execute");
			}

			//Check to see if the business object is correct type
			//for the action.  Skip if it is not.
			if (!ValidateDataObject(BusinessObject))
			{
				return false;
			}

			// The cast succeeds only for an ERATransactionSet; an object of any other type that
			// passes validation throws InvalidCastException here.
			ERATransactionSet _tset = (ERATransactionSet)BusinessObject;
			//find or creat a new deposit object for this ERA

			ERATransactionSetDepositFactory etsdf = 
				new ERATransactionSetDepositFactory(_tset.Context);
			if (logger.IsDebugEnabled)
			{
				logger.Debug("MakeDeposit:  Execute: new ERATransactionSetDepositFactory");
			}

			IEntityObjectList<ERATransactionSetDeposit> etsdl = etsdf.Find("ERATransactionSetUid = {0}",_tset.ERATransactionSetUid);
			// An empty row list is reported with the payer name and ID taken from the transaction
			// set by FormatMsg.
			if (etsdl.Count <= 0)
			{
				throw new ERAException(ERAMsg.FormatMsg("ERA Payer Name ({PayerName})or Payer ID ({PayerID}) has not been mapped to an insurance payer.", _tset));
			}
			// All rows are checked before any deposit is created, so one row without a payer stops
			// the whole set with nothing created.
			foreach (ERATransactionSetDeposit etsd in etsdl)
			{
				if (etsd.IsDBNullValue("PayerUid"))
				{
					throw new ERAException("ERATransactionSet has not been been mapped to an insurance payer.");
				}
			}

			AR_LedgerDetailFactory ldf = new AR_LedgerDetailFactory(_tset.Context);

			AR_LedgerFactory lf = new AR_LedgerFactory(_tset.Context);

			foreach (ERATransactionSetDeposit etsd in etsdl)
			{
				if (logger.IsDebugEnabled)
				{
					logger.Debug("MakeDeposit:  Execute: foreach (ERATransactionSetDeposit etsd in etsdl)");
				}
				if (etsd.IsDBNullValue("DepositUid") || etsd.Deposit.Void)
				{
					// Ledger amounts are compared negated, so a row of 150.00 matches payment
					// entries of -150.00 with the same reference number and payer.
					IEntityObjectList<AR_LedgerDetail> ldl = ldf.Find("Deposit.ReferenceNumber = {0} AND InsurancePayerUid = {1} AND Amount = {2} AND Ledger.EntryType = {3}", _tset.ReferenceID, etsd.PayerUid, -etsd.MonetaryAmount, AR_Ledger.EntryTypes.Payment);
					if (ldl.Count > 0)
					{
						if (logger.IsDebugEnabled)
						{
							logger.Debug("MakeDeposit:  Execute: if (ldl.Count > 0)");
						}
						//There are entries have all for same conditions
						//accept if the reference was used in another deposit
						//which was voided
						foreach (AR_LedgerDetail ld in ldl)
						{
							if (logger.IsDebugEnabled)
							{
								logger.Debug("MakeDeposit:  Execute: foreach (AR_LedgerDetail ld in ldl)");
							}
							//Ignore if ledger is void
							if (ld.Ledger.VoidLedgerUid == Guid.Empty)
							{
								AR_Ledger vlr = lf.FindFirst("VoidLedgerUid = {0}",ld.LedgerUid);
								if (vlr == null)
								{
									throw new ERAException(ERAMsg.FormatMsg("ERA Reference ID number {ReferenceID} has already been mapped to a deposit.", _tset));
								}
							}
						}
					}
				}
			}

			DepositFactory depositFactory = new DepositFactory(_tset.Context);

			if (logger.IsDebugEnabled)
			{
				logger.Debug("MakeDeposit:  Execute: DepositFactory depositFactory = new DepositFactory(transactionSet.Context) ;");
			}

			//Determine deposit date
			short _PostdateDays = 0;
			// TryParse leaves 0 on failure, so the fallback is set explicitly. A missing or
			// non-numeric value gives today plus 20 days, and "0" gives today.
			if (!Int16.TryParse(GetParameterValue("PostdateDays"), out _PostdateDays))
				_PostdateDays = 20;


			//Calculate Batch name
			String _BatchName = GetParameterValue("ERABatchName");
			// A missing or empty name uses the date template below, which FormatMsg expands
			// against the transaction set.
			if (_BatchName == null || _BatchName.Length == 0)
				_BatchName = "{DateTime(CurrentDate, yyyyMMdd)}ERA";

			String _ProcessedBatchName = ERAMsg.FormatMsg(_BatchName, BusinessObject);

			Guid _SystemBatchOwner = Guid.Empty;
			// The first practice settings record, if any, supplies the owner for a newly created
			// batch; otherwise no owner is set.
			IEntityObjectList<PracticeSettings> _PracticeSettings = new PracticeSettingsFactory(_tset.Context).FindAllObjects();
			if (_PracticeSettings != null && _PracticeSettings.Count > 0)
			{
				_SystemBatchOwner = _PracticeSettings[0].DefaultSystemARBatchOwnerUid;
			}

			ARBatchFactory _ARBatchFactory = new ARBatchFactory(_tset.Context);

			DynamicQualifier _Q = new DynamicQualifier();
			_Q.AppendConditionLike("Name", _ProcessedBatchName, false, true);
			FetchSpecification _FS = new FetchSpecification(_ARBatchFactory.EntityMap);
			_FS.Qualifier = _Q.Qualifer;
			// The number of batches found under the expanded name decides below whether one is
			// reused or a new, numbered one is made.
			IEntityObjectList<ARBatch> _ARBatches = _ARBatchFactory.Find(_FS);

			_BatchName = GetParameterValue("ERABatchUnique");
			ARBatch _Batch;

			// A new batch is made when ERABatchUnique is exactly "true" (case-sensitive) or
			// nothing matched. With two matches and unique set, the name gets "(3)" appended.
			if((_BatchName != null && _BatchName == "true") || _ARBatches.Count == 0)
			{
				if (_ARBatches.Count > 0)
				{
					_ProcessedBatchName += String.Format("({0})", _ARBatches.Count + 1);
				}

				_Batch = _ARBatchFactory.CreateObject();

				_Batch.Name = _ProcessedBatchName;
				_Batch.Inactive = false;

				// _BatchName is reused for several parameters. A null ERABatchNotes leaves the
				// notes unset.
				_BatchName = GetParameterValue("ERABatchNotes");
				if (_BatchName != null)
					_Batch.Notes = ERAMsg.FormatMsg(_BatchName, BusinessObject);

				if (_SystemBatchOwner != Guid.Empty)
					_Batch.OwnerUid = _SystemBatchOwner;
			}
			else
			{
				// Otherwise the matches are sorted by name and the first is reused.
				_ARBatches.Sort("Name");
				_Batch = _ARBatches[0];
			}

			//Determine payment type

			Guid _PaymentType;

			_BatchName = GetParameterValue("Payment Type");
			// An empty value uses the check type. A non-empty value must parse as a Guid or the
			// constructor throws. A parsed Guid with no matching payment type also falls back to
			// check.
			if (string.IsNullOrEmpty(_BatchName))
				_PaymentType = SystemGuid.PaymentTypeCheckUid;
			else
				_PaymentType = new Guid(_BatchName);

			if (new ListPaymentTypeFactory(_tset.Context).
				FindObject(_PaymentType) == null)
				_PaymentType = SystemGuid.PaymentTypeCheckUid;

			//Determine reference number
			String _ReferenceNumber = _tset.ReferenceID;

			// The ERA ReferenceID is the default; a ReferenceNumber template replaces it after
			// expansion.
			_BatchName = GetParameterValue("ReferenceNumber");
			if (!string.IsNullOrEmpty(_BatchName))
			{
				_ReferenceNumber = ERAMsg.FormatMsg(_BatchName, BusinessObject);
			}

			foreach (ERATransactionSetDeposit etsd in etsdl)
			{
				if (logger.IsDebugEnabled)
				{
					logger.Debug("MakeDeposit:  Execute: foreach (ERATransactionSetDeposit etsd in etsdl)");
				}
				// Rows without a deposit, or whose deposit was voided, get a new deposit.
				if (etsd.IsDBNullValue("DepositUid") || etsd.Deposit.Void)
				{
					Deposit _IPDeposit = depositFactory.CreateObject();
					_IPDeposit.Amount = etsd.MonetaryAmount;

					_IPDeposit.ReferenceNumber = _ReferenceNumber;

					_IPDeposit.WhoPaidInsuranceCarrierUid = etsd.PayerUid;

					_IPDeposit.DepositDate = DateTime.Today.AddDays(_PostdateDays);

					_IPDeposit.PaymentTypeUid = _PaymentType;

					_IPDeposit.ARBatchUid = _Batch.ARBatchUid;

					// Once DepositUid points at the new deposit, a later run skips this row unless
					// that deposit is voided.
					etsd.DepositUid = _IPDeposit.DepositUid;

					if (logger.IsDebugEnabled)
					{
						logger.Debug("MakeDeposit:  Execute: deposit: Amount=[" + (_IPDeposit.Amount) + "], " +
							"ReferenceNumber=[" + (_IPDeposit.ReferenceNumber) + "], " +
							"WhoPaidInsuranceCarrierUid=[" + (_IPDeposit.WhoPaidInsuranceCarrierUid) + "], " +
							"DepositDate=[" + (_IPDeposit.DepositDate) + "], " +
							"PaymentTypeUid=[" + (_IPDeposit.PaymentTypeUid) + "], " +
							"ARBatchUid=[" + (_IPDeposit.ARBatchUid) + "], " +
							"DepositUid=[" + (_IPDeposit.DepositUid) + "]");
					}

					//Commit the AR Ledger
					AR_Ledger.SyncPayment(_IPDeposit, false);
				}
			}

			return true;			
		}
		#endregion
	}
}

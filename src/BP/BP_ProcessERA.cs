/*
 * Runs payer rules over electronic remittance data in two batch phases. GenerateBatchProcessDetail
 * runs first on the transaction set. It maps entities, checks that there is a deposit and a payer,
 * applies set-level rules, and stores the payer and the rule flags in the batch's IntermediateXml.
 * GenerateDetailInfo then walks each claim of a detail. It reloads those flags and applies rules
 * to the claim, then to its service lines and their adjustments and amounts, and then to claim
 * completion. Last, it moves liability and sets the superbill status. A status written to
 * RuleStatus lets a re-run skip work already done, and CompletedDetailGeneration marks the whole
 * set processed.
 */
using System;
using System.Collections;
using System.Xml;
using System.Threading;
using log4net;
using Neo.Core;
using cyviRix.Prm.BusinessObject;
using cyviRix.FrameworkBO.Interfaces;
using cyviRix.Framework.Util;
using cyviRix.Prm.BusinessObject.Exceptions;
using cyviRix.Framework.Context;

namespace cyviRix.Framework.eRARules.BP
{
	/// <summary>
	/// Handler for both batch interfaces. The header phase must complete without error before
	/// detail processing runs, because the detail phase gives up when the batch status holds the
	/// Error value.
	/// </summary>
	class BP_ProcessERA : IGenerateBatchProcessDetailHandlers, IBatchProcessHandlers
	{
		/// <summary>
		/// Values are powers of two so that a flag string can combine them. For example, 9 is
		/// Forward|Handled and 5 is Forward|Completed, and the checks below test single bits.
		/// </summary>
		public enum ForwardLiabilityStatus
		{
			None = 0,
			/* Forward based on rules */
			Forward = 1,
			Splits = 2,

			Completed = 4,
			Handled = 8
		}

		/// <summary>
		/// Bit flags compared against logFlag by logMessage.
		/// </summary>
		[Flags]
		protected enum logLevel
		{
			None = 0,
			Error = 1,
			Debug = 2,
			Info = 4,
			Warn = 8
		}
		/// <summary>
		/// Mask of the levels that logMessage writes.
		/// </summary>
		protected logLevel logFlag;

		/// <summary>
		/// Stored as an int in RuleStatus on transaction sets and claims. HeaderProcessed and
		/// AllProcessed make a later run skip the record, and Busy marks a header that is being
		/// worked on.
		/// </summary>
		public enum ERAStatus
		{
			Error = -1,
			UnProcessed = 0,
			HeaderProcessed = 1,
			AllProcessed = 2,
			Hold = 3,
			Locked = 4,
			Busy = 99,
		}

		#region IBatchProcessHandlers Members

		/// <summary>
		/// Called after all details finish. It persists AllProcessed on the transaction set that
		/// shares the batch's uid.
		/// </summary>
		public void CompletedDetailGeneration(BatchProcess batchProcess)
		{
			processCompletedERA(batchProcess);
		}

		public void DeleteBatchProcessTypeSpecificData(BatchProcess batchProcess)
		{
			// able to reprocess so do nothing
		}

		/// <summary>
		/// Leaves the batch waiting for detail completion rather than finished.
		/// </summary>
		public void SetStatusAfterDetailGeneration(BatchProcess batchProcess)
		{
			batchProcess.Status = BatchProcess.Statuss.PendingDetailCompletion;
		}

		/// <summary>
		/// Header phase. A failed check stores ERAStatus.Error (-1) cast into the batch status, and
		/// getCPIArray and ProcessCPI compare against that value to refuse detail work.
		/// </summary>
		public void GenerateBatchProcessDetail(BatchProcess batchProcess, Guid userUid, CancellationToken ct)
		{
			// Determine which CLP should be linked to this ERA

			if (processBPR(batchProcess) == false)
			{
				batchProcess.Status = (BatchProcess.Statuss)ERAStatus.Error; // Error Occured
				// AutoStartDetail is turned off only on failure, so a successful header can start
				// its details.
				batchProcess.AutoStartDetail = false;
			}
			else
			{
				// Successful header processing leaves the batch on hold.
				batchProcess.Status = BatchProcess.Statuss.OnHold; // Ready for processing
			}
		}

		/// <summary>
		///  Used to apply the rules to each CLP in the ERA
		/// </summary>
		public bool GenerateDetailInfo(BatchProcessDetail batchProcessDetail)
		{
			// Per-detail entry point. It returns false when the batch is in error or when all
			// retries fail.
			return ProcessCPI(batchProcessDetail);
		}

		public void GenerateSummaryInfo(BatchProcess batchProcess)
		{
		}

		public IBatchProcessPreviewSummaryResult PreviewGenerateSummary(ListBatchProcessType batchProcessType, string parametersAsXml, Guid userUid, CancellationToken ct)
		{
			// Preview is not supported, and calling it always throws.
			throw new NotImplementedException("BP_ProcessERA.PreviewGenerateSummary");
		}

		/// <summary>
		/// Writes the message only when every bit of level is also set in logFlag. For example,
		/// with logFlag = Error|Info (5) and level = Info (4), 5 &amp; 4 = 4 matches, while Debug
		/// (2) gives 0 and is dropped.
		/// </summary>
		private void logMessage(string Message, logLevel level)
		{
			ILog logger = Logging.MyLogger;
			if (level == (logFlag & level))
			{
				Logging.LogMessage(logger, Message, null);
			}
		}


		/// <summary>
		/// Tri-state result. It returns 1 when every matching rule passed, 0 when a rule returned
		/// false and stopped the chain, and -1 when a rule threw ERAException and the error was
		/// recorded. Callers treat 0 as a stop without error and -1 as an error.
		/// </summary>
		protected int ApplyRules(IEntityObjectList<ListPrmRule> UnsortedRuleList, object RuleDataObject, string RuleDataObjectType, ERAContext eraContext)
		{
			// Keeps only active rules whose level names the given type string in either
			// business-object slot. Callers pass strings such as "ERATransactionSet",
			// "ERAServiceAdjustment" or "Claim_Complete".
			IEntityObjectList<ListPrmRule> RuleList = UnsortedRuleList.Find("(PrmRuleLevel.BusinessObject1AQN = {0} OR PrmRuleLevel.BusinessObject2AQN = {0}) AND Inactive = {1}", RuleDataObjectType, false);

			// PrmRuleSort fixes the order, which decides which rule gets the chance to stop the
			// chain first.
			RuleList.Sort(new PrmRuleSort());

			foreach (ListPrmRule Rule in RuleList)
			{
				try
				{
					// A false result skips every remaining rule for this object.
					if (!Rule.ApplyRule(RuleDataObject, eraContext))
					{
						return 0;
					}
				}
				catch (ERAException e)
				{
					// Other exception types are not caught here and reach the caller, and for
					// claims that means the retry loop in ProcessCPI.
					logMessage("Exception occured during Rule[" + Rule.Name + "].ApplyRule(...). RuleDataObject was: " + RuleDataObject.ToString() + " || Rule Was: " + Rule.ToString(), logLevel.Error);
					// The exception gets the failing rule and data object, then is saved into the
					// error context. That context is committed by the caller at its end, even when
					// other work is not saved.
					e.UpdateContext(Rule, RuleDataObject);
					e.SaveErrorAsBusinessObject(eraContext.ERAErrorContext);
					return -1;
				}
			}

			return 1;
		}

		/// <summary>
		/// Prefers the payerUid attribute that saveBPRFlags wrote on the ERA root. When the XML or
		/// the attribute is absent, the payer is looked up again from the transaction set.
		/// </summary>
		private Guid GetPayerUid(BatchProcess bp, ERATransactionSet ts, ERAContext eraContext)
		{
			Guid payerUid = Guid.Empty;

			if (bp != null && !String.IsNullOrEmpty(bp.IntermediateXml))
			{
				XmlDocument xd = new XmlDocument();
				xd.LoadXml(bp.IntermediateXml);

				XmlNode n = xd.SelectSingleNode("ERA");
				if (n != null)
				{
					XmlAttribute att = n.Attributes["payerUid"];
					if (att != null)
					{
						// Guid construction throws on a malformed attribute value.
						payerUid = new Guid(att.Value);
					}
				}
			}


			if (payerUid == Guid.Empty)
			{
				payerUid = ts.GetPayerUidWithRuleGroup();
			}
			return payerUid;
		}

		/// <summary>
		/// Runs two checks in order, and the payer check runs only when a deposit exists. On
		/// failure, Error is set on the set and also on its copy in the error context, so the
		/// status is kept even if the main context is never saved.
		/// </summary>
		public bool ValidateTransactionSet(ERATransactionSet ts, ERAContext eraContext, out Guid payerUid)
		{
			bool bProcess = true;
			payerUid = Guid.Empty;

			// At least one mapped deposit is required.
			if (ts.ERATransactionSetDepositERATransactionSet.Count <= 0)
			{
				ts.RuleStatus = (int)ERAStatus.Error;
				new ERAException(ERAMsg.FormatMsg("No deposit has been mapped.  Check for valid superbills for this ERA Reference ID ({ReferenceID}).", ts), null, ts)
					.SaveErrorAsBusinessObject(eraContext.ERAErrorContext);
				bProcess = false;
			}

			if (bProcess)
			{
				// An empty Guid here means either no payer mapping or more than one rule group.
				payerUid = ts.GetPayerUidWithRuleGroup();
				if (payerUid == Guid.Empty)
				{
					ts.RuleStatus = (int)ERAStatus.Error;
					new ERAException(ERAMsg.FormatMsg("ERA Payer ID ({PayerName}) has not been mapped to any Insurance Payer's ERA Payer ID or has been mapped to multiple Rule Groups.", ts), null, ts)
						.SaveErrorAsBusinessObject(eraContext.ERAErrorContext);
					bProcess = false;
				}
			}

			if (!bProcess)
			{
				// The same transaction set is loaded through the error context so that its Error
				// status is saved together with the error records.
				ERATransactionSetFactory tf = new ERATransactionSetFactory(eraContext.ERAErrorContext);
				ERATransactionSet errorTs = tf.FindObject(ts.ERATransactionSetUid);
				errorTs.RuleStatus = (int)ERAStatus.Error;
			}
			return bProcess;
		}

		/// <summary>
		/// Writes &lt;ERA ReferenceID Uid [payerUid]&gt;&lt;Flags&gt;&lt;key
		/// Value="..."/&gt;&lt;/Flags&gt;&lt;/ERA&gt; into the batch. GetPayerUid and LoadBPRFlags
		/// read this back for every detail.
		/// </summary>
		private void saveBPRFlags(BatchProcess bp, ERATransactionSet ts, Guid payerUid, ERAContext eraContext)
		{
			XmlDocument xd = new XmlDocument();
			XmlNode xn = null;
			XmlNode xn_flags = null;
			XmlAttribute att = null;

			// Initial creation
			if (String.IsNullOrEmpty(bp.IntermediateXml))
			{
				// The root and its identifying attributes are written only on first creation, and
				// later runs keep them.
				xn = xd.CreateElement("ERA");

				att = xd.CreateAttribute("ReferenceID");
				att.Value = ts.ReferenceID;
				xn.Attributes.Append(att);

				att = xd.CreateAttribute("Uid");
				att.Value = ts.ERATransactionSetUid.ToString();
				xn.Attributes.Append(att);

				// The attribute is left out for an empty payer, so GetPayerUid then falls back to
				// the lookup.
				if (payerUid != Guid.Empty)
				{
					att = xd.CreateAttribute("payerUid");
					att.Value = payerUid.ToString();
					xn.Attributes.Append(att);
				}
				xd.AppendChild(xn);
			}
			else // A base already exists, remove existing flags
			{
				// On a re-run, only the Flags children are replaced, so the root never holds more
				// than one Flags element.
				xd.LoadXml(bp.IntermediateXml);
				xn = xd.FirstChild;
				foreach (XmlNode x in xn.SelectNodes("Flags"))
				{
					xn.RemoveChild(x);
				}
			}

			xn_flags = xd.CreateElement("Flags");
			xn.AppendChild(xn_flags);

			XmlNode xn_flag = null;
			// Each flag key becomes an element name, so keys must be valid XML names. Both key and
			// value are cast to String, so a non-string entry throws InvalidCastException. For
			// example, "_SVC_AllowUnmatched_" becomes <_SVC_AllowUnmatched_ Value="True"/>.
			foreach (DictionaryEntry flag in eraContext.flag)
			{
				xn_flag = xd.CreateElement((String)flag.Key);
				att = xd.CreateAttribute("Value");
				att.Value = (String)flag.Value;
				xn_flag.Attributes.Append(att);
				xn_flags.AppendChild(xn_flag);
			}
			// Stored on the batch object and not in either sibling context used by processBPR.
			bp.IntermediateXml = xd.OuterXml;
		}

		/// <summary>
		/// Maps the transaction set to entities before processBPR reads deposits and payers, which
		/// depend on that mapping.
		/// </summary>
		private void checkMapping(BatchProcess batchProcess)
		{
			Processor.ERABaseProcessor processor = new Framework.eRARules.Processor.ERABaseProcessor();
			processor.MapETSToPRMEntities(batchProcess.Context, batchProcess.BatchProcessUid);
		}

		#region BPR
		/// <summary>
		/// Two sibling contexts are used. Outer holds the transaction set and rules, and the
		/// ERAContext wraps the other context for error records, which is saved at the end on every
		/// path. Returns true only when validation passed and the header rules did not stop or
		/// fail.
		/// </summary>
		private bool processBPR(BatchProcess batchProcess)
		{
			bool ret = false;

			// Must run before validation, because the deposit and payer checks read mapped data.
			checkMapping(batchProcess);

			using (ObjectContext sibling = batchProcess.Context.CreateSiblingContext())
			{
				ERAContext eraContext = new ERAContext(sibling);
				using (ObjectContext outer = batchProcess.Context.CreateSiblingContext())
				{
					IEntityObjectList<ListPrmRule> unsortedRuleList = null;

					ERATransactionSetFactory etf = new ERATransactionSetFactory(outer);
					ERATransactionSet ts = etf.FindObject(batchProcess.BatchProcessUid);

					// Turn off filter flag 
					eraContext.flag["_SVC_AllowUnmatched_"] = "True";

					// check for completion, before the status is set to Busy.
					ERAStatus ruleStatus = (ERAStatus)(ts.IsDBNullValue("RuleStatus") ? 0 : ts.RuleStatus);
					// To condense code we let these through and will update it at the end of processing which we
					// are sure to make it to eventually
					ts.RuleStatus = (int)ERAStatus.Busy;
					// Busy is saved at once, before any check can fail. The status read just above
					// is the value from before Busy, and the header-rule skip below tests that
					// value.
					outer.SaveChanges();

					Guid payerUid = Guid.Empty;
					// The payer found here is used to load the rules and is stored in the flags
					// XML for the detail phase.
					ret = ValidateTransactionSet(ts, eraContext, out payerUid);

					// if checks have passed.
					if (ret)
					{
						// Rules are fetched once for the payer and then filtered per object type
						// by ApplyRules.
						unsortedRuleList = outer.FetchEntityList<ListPrmRule>("Rules_GetRulesByPayerUid", "@PayerUid", payerUid);

						// Only run those rules that need to be run
						if (ruleStatus != ERAStatus.HeaderProcessed && ruleStatus != ERAStatus.AllProcessed)
						{
							// Header rules run only when the set was not already HeaderProcessed
							// or AllProcessed. For example, a stored status of 1 skips straight to
							// saving the flags.
							int result = ApplyRules(unsortedRuleList, ts, "ERATransactionSet", eraContext);
							// Apply rule with no exceptions
							if (result == 0)
							{
								// A rule stop gives no Error on the set in outer, but the else
								// branch below marks the error-context copy as Error.
								ret = false;
								// Applied Rule with action to mark as done
							}
							else if (result < 0)
							{
								ts.RuleStatus = (int)ERAStatus.Error;
								ret = false;
							} // else 	control goes on process
						}

						// if checks have passed and we are still ok then set status and save
						if (ret)
						{
							// On success the set keeps Busy in outer, and
							// CompletedDetailGeneration later replaces it with AllProcessed.
							saveBPRFlags(batchProcess, ts, payerUid, eraContext);
							outer.SaveChanges();
						}
						else
						{
							// Reached for rule stop or rule failure. The Error status is persisted
							// by the error-context save that follows.
							ERATransactionSetFactory tf = new ERATransactionSetFactory(eraContext.ERAErrorContext);
							ERATransactionSet errorTs = tf.FindObject(ts.ERATransactionSetUid);
							errorTs.RuleStatus = (int)ERAStatus.Error;
						}
					}
					// Runs whether or not the checks passed, so validation and rule errors are
					// always stored.
					eraContext.ERAErrorContext.SaveChanges();
				}
			}
			return ret;
		}
		#endregion

		/// <summary>
		/// Optionally records an error row for the claim, then writes the status on the
		/// error-context copy. It returns true unless the status is Error, and every call in this
		/// file passes Error, so those calls get false.
		/// </summary>
		private bool setCPIStatus(ERAClaimPaymentInfo cpi, ERAContext eraContext, string msg, ERAStatus ruleStatus)
		{
			if (msg != null && msg.Length > 0)
			{
				ERAClaimPaymentInfoError cpiEx = new ERAClaimPaymentInfoErrorFactory(eraContext.ERAErrorContext).CreateObject();
				cpiEx.ERAClaimPaymentInfoUid = cpi.ERAClaimPaymentInfoUid;
				cpiEx.ErrorText = msg;
			}
			ERAClaimPaymentInfoFactory cpiF = new ERAClaimPaymentInfoFactory(eraContext.ERAErrorContext);
			ERAClaimPaymentInfo errorCpi = cpiF.FindObject(cpi.ERAClaimPaymentInfoUid);
			errorCpi.RuleStatus = (int)ruleStatus;
			if (ERAStatus.Error != ruleStatus)
			{
				//status is ok we are just storing info for user
				return true;
			}
			return false;
		}

		/// <summary>
		/// Reads the forward-liability bits from the flags. A missing key gives 0, and so does text
		/// that TryParse rejects, such as the "" that LoadBPRFlags sets for each claim. "9" gives
		/// Forward|Handled.
		/// </summary>
		private int getForwardStatus(ERAContext ctx)
		{
			if (!ctx.flag.ContainsKey("_CLP_ForwardLiability"))
			{
				return 0;
			}

			int rc = 0;
			int.TryParse(ctx.flag["_CLP_ForwardLiability"].ToString(), out rc);
			return rc;
		}

		/// <summary>
		/// We added this due to Multi Instance claim problem where Payer only paid the first instance of the procedure in the CLP.
		/// So Since liability moves off previous payments we have to hold it until we reach the last instance and forward at that
		/// time. We do that this way,
		/// 
		/// If all procedures have an AR_LedgerDetail associated with it and have posted a transaction or COB line adjustment
		/// for that liability owner then forward liability.  As a side benefit this also prevents the loop problem
		/// when the superbill is in a bad status/has goofy procedures.
		/// </summary>
		private bool ERAHandledAllProcs(ERAClaimPaymentInfo cpi, int? originalLiabilityOwner)
		{

			// Each procedure that is not voided or marked DontClaim needs either a receipt or
			// credit-adjustment ledger line for the original owner, or a COB line adjustment for
			// that owner. A null owner is read as Primary. A superbill with no such procedures
			// returns true.
			Superbill sb = cpi.Superbill;

			AR_LedgerDetailFactory ld = new AR_LedgerDetailFactory(sb.Context);
			foreach (SuperbillProcedure p in sb.SuperbillProcedureSuperbill.GetReadOnlyList())
			{
				//No EOB, skipped due to other instances but no dos change, treated as no op.
				if (p.DontClaim || p.IsVoid)
				{
					// These procedures are ignored and count as handled.
					continue;
				}

				if (ld.FindFirst
				(
					"SuperbillProcedureUid = {0} AND LiabilityOwner = {1} AND ( Ledger.EntryType IN ({2}, {3}))",
					p.SuperbillProcedureUid,
					originalLiabilityOwner.GetValueOrDefault((int)ListInsuranceType.Primary),
					AR_Ledger.EntryTypes.Receipt,
					AR_Ledger.EntryTypes.CreditAdjustment
				) == null)
				{
					COBLineAdjustmentsFactory cobLnAdjFactory = new COBLineAdjustmentsFactory(sb.Context);
					if (cobLnAdjFactory.FindFirst("SuperbillProcedureUid = {0} AND LiabilityOwner = {1}", p.SuperbillProcedureUid, originalLiabilityOwner.GetValueOrDefault((int)ListInsuranceType.Primary)) == null)
					{
						// One unhandled procedure is enough to hold back forwarding.
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Returns true without forwarding while _CLP_MultipleInstances holds any text. When both
		/// Forward and Handled are set (for example 9), it forwards only once ERAHandledAllProcs
		/// confirms that every procedure was posted for the original owner.
		/// </summary>
		private bool ForwardLiabilityForSplits(ERAClaimPaymentInfo cpi, bool ERASetStatus, int? originalLiabilityOwner, ERAContext eraContext)
		{
			if ((eraContext.flag.ContainsKey("_CLP_MultipleInstances") && eraContext.flag["_CLP_MultipleInstances"].ToString() != ""))
			{
				return true;
			}

			ForwardLiabilityStatus forwardStatus = (ForwardLiabilityStatus)getForwardStatus(eraContext);
			if (((forwardStatus & ForwardLiabilityStatus.Forward) == ForwardLiabilityStatus.Forward)
				&& ((forwardStatus & ForwardLiabilityStatus.Handled) == ForwardLiabilityStatus.Handled)
				&& !ERAHandledAllProcs(cpi, originalLiabilityOwner))
			{

				return false;
			}

			return ForwardLiability(cpi, ERASetStatus, originalLiabilityOwner, eraContext);
		}

		/// <summary>
		/// Needs both the Forward and Completed bits (for example 5) and zero insurance and patient
		/// balances. When ValidateSBStatus refuses, it has already added its own note and error
		/// row.
		/// </summary>
		private bool Check4Complete(ERAClaimPaymentInfo cpi, ERAContext eraContext)
		{
			ForwardLiabilityStatus forwardStatus = (ForwardLiabilityStatus)getForwardStatus(eraContext);
			if (((forwardStatus & ForwardLiabilityStatus.Forward) == ForwardLiabilityStatus.Forward)
				&& ((forwardStatus & ForwardLiabilityStatus.Completed) == ForwardLiabilityStatus.Completed))
			{
				// Complete requires a cleared balance
				if (ValidateSBStatus(cpi, SystemGuid.ListSuperbillStatus_Complete))
				{
					// The note is placed in the flags before the update, so that
					// UpdateSuperbillStatusAndNote uses it in place of its default text.
					eraContext.flag["_CLP_SetSuperbillStatusNote"] =
						String.Format(
							"ERA {0} changed status from {1} to {2} for Forward Liability with Complete action.",
							cpi.ERAHeader.ERATransactionSet.ReferenceID,
							cpi.Superbill.SuperbillStatus.Name,
							"Complete"
						);
					UpdateSuperbillStatusAndNote(cpi, SystemGuid.ListSuperbillStatus_Complete, eraContext);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns false and writes nothing when the superbill already has the status. Otherwise it
		/// adds a note, sets the status and records the same note as a claim error row so the user
		/// can see it. The note flag is not cleared here, so later calls for the same claim reuse
		/// it.
		/// </summary>
		private bool UpdateSuperbillStatusAndNote(ERAClaimPaymentInfo cpi, Guid sbStatusUid, ERAContext eraContext)
		{
			if (cpi.Superbill.SuperbillStatusUid == sbStatusUid)
			{
				// NO-OP
				return false;
			}
			string Note = "";
			// Looked up only for its name, and the Guid text is used when no status is found.
			ListSuperbillStatus sbStatus = (new ListSuperbillStatusFactory(cpi.Context)).FindObject(sbStatusUid);
			if (eraContext.flag.ContainsKey("_CLP_SetSuperbillStatusNote") && eraContext.flag["_CLP_SetSuperbillStatusNote"].ToString() != "")
			{
				Note = eraContext.flag["_CLP_SetSuperbillStatusNote"].ToString();
			}
			else
			{
				// The default note reads the current status name before the status is changed
				// below, so "from" names the old status.
				Note = String.Format
				(
					"ERA {0} changed status from {1} to {2}",
					cpi.ERAHeader.ERATransactionSet.ReferenceID,
					cpi.Superbill.SuperbillStatus.Name,
					(sbStatus == null ? sbStatusUid.ToString() : sbStatus.Name)
				);
			}
			cpi.Superbill.AddSuperbillNote(Note, null, true);
			cpi.Superbill.SuperbillStatusUid = sbStatusUid;

			ERAClaimPaymentInfoError cpiEx = new ERAClaimPaymentInfoErrorFactory(cpi.Context).CreateObject();
			cpiEx.ERAClaimPaymentInfoUid = cpi.ERAClaimPaymentInfoUid;
			cpiEx.ErrorText = Note;
			return true;
		}

		/// <summary>
		/// Works out the target status and owner, moves liability through CarrierTransfer, then
		/// sets the status. It returns false only when the claim has no claim transaction, and true
		/// even when the transfer fails and the status falls back to Insurance Action.
		/// </summary>
		private bool ForwardLiability(ERAClaimPaymentInfo cpi, bool ERASetStatus, int? originalLiabilityOwner, ERAContext eraContext)
		{

			Guid statusUid = cpi.Superbill.SuperbillStatusUid;
			// An ERA-requested status is honoured only when the caller says one was requested and
			// the flag holds a Guid.
			if (ERASetStatus && eraContext.flag.ContainsKey("_CLP_SetSuperbillStatus_") && eraContext.flag["_CLP_SetSuperbillStatus_"].ToString() != "")
			{
				statusUid = new Guid(eraContext.flag["_CLP_SetSuperbillStatus_"].ToString());
			}

			ListSuperbillStatus currentStatus = new ListSuperbillStatusFactory(cpi.Context).FindObject(statusUid);

			ListSuperbillStatus sbsNext = null;
			int? ownerNext = originalLiabilityOwner;
			// CalculateNextSuperbillStatus may change ownerNext through ref, starting from the
			// original owner.
			sbsNext = cpi.Superbill.CalculateNextSuperbillStatus(ref ownerNext);

			if (ownerNext is null)
			{
				// A null owner becomes 0, which the transfer below treats as the patient.
				ownerNext = 0;
			}

			// Override if requested 
			if (ERASetStatus && !(currentStatus is null))
			{
				// A requested status replaces the calculated one, but liability still moves to the
				// calculated owner.
				sbsNext = currentStatus;
			}

			// Checked before any transfer, so a claim without a transaction is left untouched.
			if (cpi.GetClaimTransaction() == null)
			{
				return false;
			}

			// Owner 0 uses the patient transfer credit type and any other owner uses the carrier
			// type.
			if (cpi.Transaction.CarrierTransfer(ownerNext.Value, ownerNext == 0 ? SystemGuid.ListCreditType_PatientTransferType : SystemGuid.ListCreditType_CarrierTransferType, cpi.Transaction.arbatch
)
			)
			{
				// Check if complete, use ERA requested status if it is complete, otherwise start calculating our base complete values (hard coded).

				if (Check4Complete(cpi, eraContext))
				{
					// After a completed superbill, a user-defined next status is still applied on
					// top.
					if (sbsNext.UserDefined == (short)ListUserDefined.User)
					{
						UpdateSuperbillStatusAndNote(cpi, sbsNext.SuperbillStatusUid, eraContext);
					}
				}
				else
				{
					// A calculated status that fails validation is replaced by Insurance Action
					// with an explanatory note.
					if (ValidateSBStatus(cpi, sbsNext.SuperbillStatusUid))
					{
						UpdateSuperbillStatusAndNote(cpi, sbsNext.SuperbillStatusUid, eraContext);
					}
					else
					{
						eraContext.flag["_CLP_SetSuperbillStatusNote"] =
							String.Format
							(
								"ERA {0} could not change status to {1} because it would be invalid.  Status was reverted to {2}",
								cpi.ERAHeader.ERATransactionSet.ReferenceID,
								sbsNext.Name,
								"Insurance Action"
							);
						UpdateSuperbillStatusAndNote(cpi, SystemGuid.ListSuperbillStatus_Insurance_Action, eraContext);
					}
				}
				// The carrier override is set only for an insurance owner (above 0) on a claim
				// linked to a superbill.
				if (ownerNext.GetValueOrDefault(0) > 0 && (!(cpi.SuperbillUid == Guid.Empty)))
				{
					cpi.Superbill.CurrentCarrierOverride = ownerNext.Value;
				}
			}
			else
			{
				// CarrierTransfer => True | False ... undo if transfer failed
				cpi.Transaction.CarrierTransfer(originalLiabilityOwner.GetValueOrDefault(), originalLiabilityOwner.GetValueOrDefault() == 0 ? SystemGuid.ListCreditType_PatientTransferType : SystemGuid.ListCreditType_CarrierTransferType, cpi.Transaction.arbatch
);
				// The note is set before the reverting status update so it explains the failed
				// transfer.
				eraContext.flag["_CLP_SetSuperbillStatusNote"] =
					String.Format
					(
						"ERA {0} unable to change status to {1}.  Status was reverted to {2}",
						cpi.ERAHeader.ERATransactionSet.ReferenceID,
						sbsNext.Name,
						"Insurance Action"
					);
				UpdateSuperbillStatusAndNote(cpi, SystemGuid.ListSuperbillStatus_Insurance_Action, eraContext);
			}
			return true;
		}


		/// <summary>
		/// Status dispatcher for one claim. It runs forwarding first, then applies the requested or
		/// current status by its own rule for Rejected, Insurance Action, Pending Patient Payment,
		/// Complete and Overpaid, and validates anything else. A false result makes ProcessCPI mark
		/// the claim Error.
		/// </summary>
		private bool UpdateSuperbillStatus(ERAClaimPaymentInfo cpi, ListSuperbillStatus originalSBStatus, int? originalLiabilityOwner, ERAContext eraContext)
		{
			if (cpi == null)
			{
				return false;
			}

			if (cpi.Superbill == null)
			{
				return false;
			}

			// Any Guid text in _CLP_SetSuperbillStatus_ counts as a requested status and is parsed
			// here.
			Guid SBStatusUid = cpi.Superbill.SuperbillStatusUid;
			bool isERARequestedStatus = false;
			if (eraContext.flag.ContainsKey("_CLP_SetSuperbillStatus_") && eraContext.flag["_CLP_SetSuperbillStatus_"].ToString() != "")
			{
				SBStatusUid = new Guid(eraContext.flag["_CLP_SetSuperbillStatus_"].ToString());
				isERARequestedStatus = true ;
			}

			// Logic for Forwarding liability for each CLP in ERA
			if (((ForwardLiabilityStatus)getForwardStatus(eraContext)) != ForwardLiabilityStatus.None)
			{
				// Forwarding can change the superbill's status. Without a requested status, the
				// status is therefore read again just below.
				ForwardLiabilityForSplits(cpi, isERARequestedStatus, originalLiabilityOwner, eraContext);
			}

			if (!isERARequestedStatus)
			{
				SBStatusUid = cpi.Superbill.SuperbillStatusUid;
			}

			// These statuses are stored first, then liability is sent back to the original owner,
			// with 0 meaning the patient.
			if (SBStatusUid == SystemGuid.ListSuperbillStatus_ERA_Claim_Rejected || SBStatusUid == SystemGuid.ListSuperbillStatus_Insurance_Action)
			{
				if (cpi.GetClaimTransaction() == null)
				{
					return false;
				}

				UpdateSuperbillStatusAndNote(cpi, SBStatusUid, eraContext);

				// Attempt to move liability back to the original owner.  After this has been completed, the status is still saved.
				cpi.Transaction.CarrierTransfer(originalLiabilityOwner.GetValueOrDefault(), originalLiabilityOwner.GetValueOrDefault() == 0 ? SystemGuid.ListCreditType_PatientTransferType : SystemGuid.ListCreditType_CarrierTransferType, cpi.Transaction.arbatch
);
				return true;
			}
			else if (SBStatusUid == SystemGuid.ListSuperbillStatus_Pending_Patient_Payment)
			{
				// An invalid Pending Patient Payment becomes Insurance Action without any
				// liability transfer.
				if (!ValidateSBStatus(cpi, SBStatusUid))
				{
					UpdateSuperbillStatusAndNote(cpi, SystemGuid.ListSuperbillStatus_Insurance_Action, eraContext);
					return true;
				}
				if (cpi.GetClaimTransaction() == null)
				{
					return false;
				}

				UpdateSuperbillStatusAndNote(cpi, SBStatusUid, eraContext);
				// A valid Pending Patient Payment moves liability to the patient (owner 0).
				cpi.Transaction.CarrierTransfer(0, SystemGuid.ListCreditType_PatientTransferType, cpi.Transaction.arbatch
);
				return true;
			}
			else if (SBStatusUid == SystemGuid.ListSuperbillStatus_Complete)
			{
				// Complete needs zero balances, and otherwise falls back to Insurance Action. Both
				// outcomes return true.
				if (ValidateSBStatus(cpi, SBStatusUid))
				{
					UpdateSuperbillStatusAndNote(cpi, SBStatusUid, eraContext);
					return true;
				}
				UpdateSuperbillStatusAndNote(cpi, SystemGuid.ListSuperbillStatus_Insurance_Action, eraContext);
				return true;
			}
			else if (SBStatusUid == SystemGuid.ListSuperbillStatus_Overpaid)
			{
				// A valid Overpaid falls through to the general check below, where
				// ValidateSBStatus passes again and the repeat update is a no-op because the
				// status is unchanged.
				if (!ValidateSBStatus(cpi, SBStatusUid))
				{
					UpdateSuperbillStatusAndNote(cpi, SystemGuid.ListSuperbillStatus_Insurance_Action, eraContext);
					return true;
				}
				else
				{
					UpdateSuperbillStatusAndNote(cpi, SBStatusUid, eraContext);
				}
			}

			/* Has to go here since we may have calculated the new status and not saved it */
			if (ValidateSBStatus(cpi, SBStatusUid))
			{
				// ValidateSBStatus has rules only for Pending Patient Payment, Complete and
				// Overpaid, so other statuses pass through to this update.
				UpdateSuperbillStatusAndNote(cpi, SBStatusUid, eraContext);
			}
			else
			{
				// This is the one status path that returns false after falling back to Insurance
				// Action.
				UpdateSuperbillStatusAndNote(cpi, SystemGuid.ListSuperbillStatus_Insurance_Action, eraContext);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Checks a proposed status against the superbill balances. When a rule is broken, it adds
		/// a superbill note tagged with the ERA reference and a claim error row, then returns
		/// false. A null claim or superbill also gives false, and statuses without a rule give
		/// true.
		/// </summary>
		private bool ValidateSBStatus(ERAClaimPaymentInfo cpi, Guid suggestedSBStatus)
		{
			if (cpi == null)
			{
				return false;
			}
			Superbill sb = cpi.Superbill;
			if (sb == null)
			{
				return false;
			}
			// Refused when both the insurance and patient balances are exactly 0.
			if (suggestedSBStatus == SystemGuid.ListSuperbillStatus_Pending_Patient_Payment)
			{
				if (sb.InsuranceBalance == 0 && (sb.PatientBalance == 0))
				{
					ListSuperbillStatusFactory sbSFactory = new ListSuperbillStatusFactory(cpi.Context);
					ListSuperbillStatus sbS = sbSFactory.FindObject(SystemGuid.ListSuperbillStatus_Insurance_Action);
					String InsAction = (sbS == null ? "Insurance Action" : sbS.Name);
					sbS = sbSFactory.FindObject(suggestedSBStatus);
					String suggestedName = (sbS == null ? "Pending Patient Payment" : sbS.Name);
					String Message =
						String.Format("The superbill status cannot be ‘{0}’ because either the insurance or the responsible party has a balance. The superbill status has been changed to `{1}'.",
							suggestedName,
							InsAction
						);
					sb.AddSuperbillNote(Message
						+ String.Format(" ERA {0}", cpi.ERAHeader.ReferenceID)
						, null, true);

					ERAClaimPaymentInfoError cpiEx = new ERAClaimPaymentInfoErrorFactory(cpi.Context).CreateObject();
					cpiEx.ERAClaimPaymentInfoUid = cpi.ERAClaimPaymentInfoUid;
					cpiEx.ErrorText = Message;
					return false;
				}
			}
			if (suggestedSBStatus == SystemGuid.ListSuperbillStatus_Complete)
			{
				// Refused when either balance is non-zero. For example, InsuranceBalance 0 with
				// PatientBalance 12.50 fails.
				if (sb.InsuranceBalance != 0 || (sb.PatientBalance != 0))
				{
					ListSuperbillStatusFactory sbSFactory = new ListSuperbillStatusFactory(cpi.Context);
					ListSuperbillStatus sbS = sbSFactory.FindObject(SystemGuid.ListSuperbillStatus_Insurance_Action);
					String InsAction = (sbS == null ? "Insurance Action" : sbS.Name);
					sbS = sbSFactory.FindObject(suggestedSBStatus);
					String suggestedName = (sbS == null ? "Complete" : sbS.Name);
					String Message =
						String.Format("The superbill status cannot be ‘{0}’ because either the insurance or the responsible party has a balance. The superbill status has been changed to `{1}'.",
							suggestedName,
							InsAction
						);
					sb.AddSuperbillNote(Message
						+ String.Format(" ERA {0}", cpi.ERAHeader.ReferenceID)
						, null, true);

					ERAClaimPaymentInfoError cpiEx = new ERAClaimPaymentInfoErrorFactory(cpi.Context).CreateObject();
					cpiEx.ERAClaimPaymentInfoUid = cpi.ERAClaimPaymentInfoUid;
					cpiEx.ErrorText = Message;
					return false;
				}
			}
			if (suggestedSBStatus == SystemGuid.ListSuperbillStatus_Overpaid)
			{
				// Only a negative total balance is allowed. For example, -5 passes, while 0 or 3
				// fails.
				if (sb.BalanceAll >= 0)
				{
					ListSuperbillStatusFactory sbSFactory = new ListSuperbillStatusFactory(cpi.Context);
					ListSuperbillStatus sbS = sbSFactory.FindObject(SystemGuid.ListSuperbillStatus_Insurance_Action);
					String InsAction = (sbS == null ? "Insurance Action" : sbS.Name);
					sbS = sbSFactory.FindObject(suggestedSBStatus);
					String suggestedName = (sbS == null ? "Overpaid" : sbS.Name);
					String Message =
						String.Format("The superbill status cannot be ‘{0}’ because the superbill has a positive balance. The superbill status has been changed to `{1}'.",
							suggestedName,
							InsAction
						);
					sb.AddSuperbillNote(Message
						+ String.Format(" ERA {0}", cpi.ERAHeader.ReferenceID)
						, null, true);

					ERAClaimPaymentInfoError cpiEx = new ERAClaimPaymentInfoErrorFactory(cpi.Context).CreateObject();
					cpiEx.ERAClaimPaymentInfoUid = cpi.ERAClaimPaymentInfoUid;
					cpiEx.ErrorText = Message;
					return false;
				}
			}
			return true;
		}
		#region CPI
		/**
		 * Load BPR Batch Processing variables
		 */
		private void LoadBPRFlags(BatchProcessDetail bpd, ERAContext eraContext)
		{
			// BP
			BatchProcess bp = bpd.BatchProcess;
			// Copies every Flags child into the ERA context by element name. It depends on
			// saveBPRFlags having written a Flags element whenever IntermediateXml is set.
			if (bp != null && !String.IsNullOrEmpty(bp.IntermediateXml))
			{
				XmlDocument xd = new XmlDocument();
				xd.LoadXml(bp.IntermediateXml);

				XmlNode node = xd.SelectSingleNode("ERA/Flags").FirstChild;
				while (node != null)
				{
					XmlAttribute att = node.Attributes["Value"];
					if (att != null)
					{
						// Children without a Value attribute are skipped.
						eraContext.flag[node.Name] = att.Value;
					}
					node = node.NextSibling;
				}
			}
			//CPI
			eraContext.flag["_CLP_SetSuperbillStatus_"] = "";
			// These keys, and _CLP_SetSuperbillStatus_ just above, are cleared for every claim, so
			// a status, note or forward request set by rules for an earlier claim does not carry
			// over.
			eraContext.flag["_CLP_SetSuperbillStatusNote"] = "";
			eraContext.flag["_CLP_ForwardLiability"] = "";
		}

		/// <summary>
		/// Returns the claim uids listed in the detail's XML. It returns null when the batch is
		/// missing or in the Error state.
		/// </summary>
		private Guid[] getCPIArray(BatchProcessDetail bpd)
		{
			BatchProcess bp = bpd.BatchProcess;
			if (bp == null || bp.Status == (BatchProcess.Statuss)ERAStatus.Error)
			{
				return null;
			}

			using (ObjectContext context = bpd.Context.CreateSiblingContext())
			{
				XmlNodeList CLPNodes = null;
				XmlDocument xd = new XmlDocument();
				if (!string.IsNullOrEmpty(bpd.IntermediateXml))
				{
					xd.LoadXml(bpd.IntermediateXml);
					// Claim nodes are read from directly under the detail XML's first node.
					CLPNodes = xd.FirstChild.SelectNodes("ERAClaimPaymentInfo");
				}
				if (CLPNodes == null || CLPNodes.Count == 0)
				{
					// With no listed claims, the detail's own uid is used as the claim uid.
					return new Guid[1] { bpd.BatchProcessDetailUid }; // Backwards compatible with old BP's with no Intermediate XML
				}

				int i = 0;
				Guid[] cpiUids = new Guid[CLPNodes.Count];
				foreach (XmlNode node in CLPNodes)
				{
					XmlAttribute att = node.Attributes["Uid"];
					if (att == null)
					{
						// Shrinks the array by one for each node without a Uid, so i never runs
						// past the end. For example, with 3 nodes and the middle one lacking a
						// Uid, the length goes 3→2 and slots 0 and 1 are filled.
						Array.Resize(ref cpiUids, cpiUids.Length - 1);
						continue;
					}
					cpiUids[i++] = new Guid(att.Value);
				}
				return cpiUids;
			}
		}

		/// <summary>
		/// Processes every listed claim, retrying the whole list when an exception escapes. Claims
		/// already marked HeaderProcessed or AllProcessed are skipped, so a retry resumes where it
		/// failed.
		/// </summary>
		bool ProcessCPI(BatchProcessDetail bpd)
		{
			BatchProcess bp = bpd.BatchProcess;
			if (bp == null || bp.Status == (BatchProcess.Statuss)ERAStatus.Error)
			{
				return false;
			}

			// Counts the passes made through the claim list, and indexes the backoff delays.
			int iCount = 0;
			// Backoff timing for sleeps 30,60,120 seconds respectively.
			int[] backoff = { 30, 60, 120 };

			// Set once a full pass through the claims finishes, which ends the loop.
			bool retryFlag = false;

			Guid[] CPIGuidArray = getCPIArray(bpd);

			ERAClaimPaymentInfoFactory cpiF = new ERAClaimPaymentInfoFactory(bp.Context);
			while (!retryFlag)
			{
				iCount++;
				try
				{
					foreach (Guid cpiGuid in CPIGuidArray)
					{
						// Uids with no matching claim are skipped.
						ERAClaimPaymentInfo cpi = cpiF.FindObject(cpiGuid);

						if (cpi == null)
						{
							continue;
						}

						int status = cpi.RuleStatusNull ?? 0;
						if (status != (int)ERAStatus.HeaderProcessed && status != (int)ERAStatus.AllProcessed)
						{
							// A claim that ends in error or locked keeps the status ProcessCPI saved.
							if (!ProcessCPI(bpd, cpiGuid))
								continue;
							// Set on the loaded object so that a retry pass skips this claim, and
							// also saved through a separate context so the status persists.
							cpi.RuleStatus = (int)ERAStatus.AllProcessed;
							using (ObjectContext statusContext = bpd.Context.CreateSiblingContext())
							{
								ERAClaimPaymentInfoFactory statusCpiFactory = new ERAClaimPaymentInfoFactory(statusContext);
								ERAClaimPaymentInfo cpiNow = statusCpiFactory.FindObject(cpiGuid);
								cpiNow.RuleStatus = (int)ERAStatus.AllProcessed;
								statusContext.SaveChanges();
							}

						}
					}
					retryFlag = true;
				}
				catch (Exception e)
				{
					// Each failed pass is logged and also appended as an Error element under
					// Superbill/Errors in the detail XML.
					String eraExc = String.Format("Message:  [{0}]\n   Stack : {1}\n", e.Message, e.StackTrace);
					logMessage("CPI Exception:\n   " + eraExc + "\n", logLevel.Error);
					XmlDocument xmlDoc = new XmlDocument();
					// With no detail XML, a new Superbill root is started to hold the errors.
					xmlDoc.LoadXml(string.IsNullOrEmpty(bpd.IntermediateXml) ? "<Superbill/>" : bpd.IntermediateXml);
					XmlNode sb = xmlDoc.FirstChild;
					XmlNode Errors = xmlDoc.SelectSingleNode("Superbill/Errors");
					if (Errors == null)
					{
						Errors = xmlDoc.CreateElement("Errors");
						sb.AppendChild(Errors);
					}
					XmlNode Error = xmlDoc.CreateElement("Error");
					XmlAttribute att = xmlDoc.CreateAttribute("Exception");
					att.Value = e.Message;
					Error.Attributes.Append(att);
					att = xmlDoc.CreateAttribute("Loop");
					att.Value = iCount.ToString();
					Error.Attributes.Append(att);
					att = xmlDoc.CreateAttribute("DateTime");
					att.Value = DateTime.Now.ToString("G");
					Error.Attributes.Append(att);
					Errors.AppendChild(Error);
					bpd.IntermediateXml = xmlDoc.OuterXml;
					// Allows up to four passes. Passes 1 to 3 wait 30, 60 and 120 seconds, and a
					// fourth failure (iCount 4 > 3) stores the message on the detail and returns
					// false.
					if (iCount > backoff.Length)
					{
						bpd.Error = e.Message;
						return false;
					}
					// Blocks the calling thread for the backoff period.
					Thread.Sleep((backoff[iCount - 1]) * 1000);
				}
			}
			return true;
		}

		/// <summary>
		/// Handles one claim. It checks insurance and the rule group, then runs claim rules,
		/// service lines, claim-complete rules and the status update, with each step needing the
		/// previous one to succeed. Work goes to outer, while notes, errors and fallback statuses
		/// go to the error context, which is saved last.
		/// </summary>
		bool ProcessCPI(BatchProcessDetail bpd, Guid cpiUid)
		{
			bool retStat = true;
			using (ObjectContext errorContext = bpd.Context.CreateSiblingContext())
			{
				ERAContext eraContext = new ERAContext(errorContext);

				using (ObjectContext outer = bpd.Context.CreateSiblingContext())
				{
					IEntityObjectList<ListPrmRule> unsortedRuleList = null;

					// The fetched list is not kept. The transaction set is then looked up by the
					// batch process uid on the same context.
					outer.FetchEntityList<ERATransactionSet>("BP_getERABPD", "@ERAClaimPaymentInfoUid", cpiUid);
					ERATransactionSetFactory tsf = new ERATransactionSetFactory(outer);
					ERATransactionSet ts = tsf.FindObject(bpd.BatchProcessUid);

					ERAClaimPaymentInfoFactory cpiF = new ERAClaimPaymentInfoFactory(outer);
					ERAClaimPaymentInfo cpi = cpiF.FindObject(cpiUid);

					logMessage(String.Format("ERA Processing: CLP ReferenceID({0}) ClaimID({1}) Status({2})", ts.ReferenceID, cpi.ClaimSubmitterID, (cpi.IsDBNullValue("RuleStatus") ? 0 : cpi.RuleStatus))
						, logLevel.Info);

					// Cleared to 0 at the start, so any later negative value shows this run
					// recorded an error.
					cpi.RuleStatus = 0;
					int? SuperbillOriginalCarrierOwner = null;
					ListSuperbillStatus SBOldStatus = null;
					if (cpi != null && cpi.Superbill != null)
					{
						// The reference note is written through the error context, so it is saved
						// even when outer is not.
						SuperbillFactory sbf = new SuperbillFactory(eraContext.ERAErrorContext);
						Superbill sb = sbf.FindObject(cpi.SuperbillUid);
						if (sb != null)
						{
							sb.AddSuperbillNote(ERAMsg.FormatMsg("ERA Reference - Check Number: {ERAHeader.BPR.ReferenceID} Check Issue: {DateTime(ERAHeader.BPR.CheckIssueDate, MM/dd/yyyy)}", cpi), null, true);
						}
						// The original owner and status are captured before any rule runs, so
						// later steps can move liability back.
						SuperbillOriginalCarrierOwner = sb.ActiveInsuranceLiabilityOwner;
						SBOldStatus = sb.SuperbillStatus;
					}

					if (cpi.GetAccountInsuranceForPayer() == null)
					{
						// A claim whose payer has no account insurance stops here as an error.
						retStat = setCPIStatus(cpi, eraContext, "Claim cannot be processed.  Verify insurance and patient account information with current ERA.", ERAStatus.Error);
					}

					if (retStat)
					{
						LoadBPRFlags(bpd, eraContext);

						// The payer normally comes from the header phase's XML, with a fresh
						// lookup as the fallback.
						Guid payerUid = GetPayerUid(bpd.BatchProcess, ts, eraContext);

						if (payerUid != Guid.Empty)
						{
							unsortedRuleList = outer.FetchEntityList<ListPrmRule>("Rules_GetRulesByPayerUid", "@PayerUid", payerUid);
						}

						// Without a payer or a rule list, the claim is marked as an error.
						if (payerUid == Guid.Empty || unsortedRuleList == null)
						{
							retStat = setCPIStatus(cpi, eraContext, "ERA Rule Group cannot be found for this claim.", ERAStatus.Error);
						}
					}

					int result = 0;
					if (retStat)
					{
						// Apply rule with no exceptions
						result = ApplyRules(unsortedRuleList, cpi, "ERAClaimPaymentInfo", eraContext);
						// A rule stop leaves RuleStatus at 0, and that sends the claim to the
						// AllProcessed branch below.
						if (result == 0)
						{
							retStat = false;
							// Applied Rule with action to mark as done
						}
						else if (result < 0)
						{
							retStat = false;
							cpi.RuleStatus = (int)ERAStatus.Error;
						} // else 	control goes on process
					}

					if (retStat)
					{
						// The order is service lines, then claim completion, then status and
						// liability, and each step runs only when the previous one returned true.
						retStat = ProcessSPI(cpi, eraContext, unsortedRuleList);
					}

					if (retStat)
					{
						retStat = processSBComplete(cpi, eraContext, unsortedRuleList);
					}

					if (retStat)
					{
						// A status update that returns false marks the claim as Error in outer.
						retStat = UpdateSuperbillStatus(cpi, SBOldStatus, SuperbillOriginalCarrierOwner, eraContext);
						if (!retStat)
						{
							cpi.RuleStatus = (int)ERAStatus.Error;
						}
					}

					if (retStat)
					{
						// Success is stored in outer. A failed save marks the claim Locked through
						// a fresh context rather than failing the whole detail.
						cpi.RuleStatus = (int)ERAStatus.AllProcessed;
						try
						{
							outer.SaveChanges();
						}
						catch (Exception e)
						{
							using (ObjectContext statusContext = bpd.Context.CreateSiblingContext())
							{
								logMessage(
									String.Format
									(
										"Exception occurred during transaction[{0}] TransactionSetUid[{1}]",
										ts.ReferenceID,
										ts.ERATransactionSetUid.ToString()
									), logLevel.Error);
								ERAClaimPaymentInfoFactory statusCpiFactory = new ERAClaimPaymentInfoFactory(statusContext);
								ERAClaimPaymentInfo cpiNow = null;
								ERATransactionSetFactory statusTsFactory = null;
								ERATransactionSet tsNow = null;
								if (statusCpiFactory != null)
								{
									cpiNow = statusCpiFactory.FindObject(cpi.ERAClaimPaymentInfoUid);
									if (cpiNow != null)
									{
										// Locked lets a later re-run pick the claim up again,
										// since only HeaderProcessed and AllProcessed are skipped.
										cpiNow.RuleStatus = (int)ERAStatus.Locked;
									}
								}

								if (cpiNow == null)
								{
									// When the claim cannot be reloaded, the lock error is
									// attached to the transaction set.
									statusTsFactory = new ERATransactionSetFactory(statusContext);
									if (statusTsFactory != null)
									{
										tsNow = statusTsFactory.FindObject(ts.ERATransactionSetUid);
									}
								}
								String msg =
									String.Format
									(
										"ERA Claim processing was locked for superbill {0}.  Please try re-processing at a later time. This can be caused by multiple issues such as database deadlocks, timeouts, and errors."
										+ "Detailed information for locked claim is listed:  {1}",
										cpi.ClaimSubmitterID,
										e.Message
									);
								ERAException erae = null;
								if (cpiNow != null)
								{
									erae = new ERAException(msg, null, cpiNow);
								}
								else if (tsNow != null)
								{
									erae = new ERAException(msg, null, tsNow);
								}
								if (erae != null)
								{
									// The error is saved in the same context as the Locked status.
									erae.SaveErrorAsBusinessObject(statusContext);
								}
								statusContext.SaveChanges();
							}
						}
					}
					else
					{
						// rule status updated in exception...
						if (cpi.RuleStatus < 0)
						{
							// A negative status means an error was recorded. Error is saved
							// through a fresh context, because outer is not saved on this path.
							using (ObjectContext statusContext = bpd.Context.CreateSiblingContext())
							{
								ERAClaimPaymentInfoFactory statusCpiFactory = new ERAClaimPaymentInfoFactory(statusContext);
								ERAClaimPaymentInfo cpiNow = statusCpiFactory.FindObject(cpi.ERAClaimPaymentInfoUid);
								cpiNow.RuleStatus = (int)ERAStatus.Error;
								statusContext.SaveChanges();
							}
							cpi.RuleStatus = (int)ERAStatus.Error;
						}
						else
						{
							// A stop without an error, such as a rule returning false, counts as
							// done. The error-context save below runs after this save, so a status
							// that setCPIStatus wrote on its copy is saved later.
							cpi.RuleStatus = (int)ERAStatus.AllProcessed;
							outer.SaveChanges();
						}
					}
					// Notes, error rows and statuses written through the error context are stored
					// on every path.
					eraContext.ERAErrorContext.SaveChanges();
				}
			}

			return retStat;
		}

		/// <summary>
		/// Returns the default when the context is null, the key is missing or the value is empty.
		/// </summary>
		private String GetContextKeyValue(ERAContext context, String key, String defaultValue)
		{
			if (context == null || !context.flag.ContainsKey(key))
			{
				return defaultValue;
			}
			String value = context.flag[key].ToString();

			if (String.IsNullOrEmpty(value))
			{
				return defaultValue;
			}
			return value;
		}

		/// <summary>
		/// Always returns true. The error row joins the service line's own context.
		/// </summary>
		private bool AddServicePaymentInfoError(ERAServicePaymentInfo spi, String err)
		{
			ERAServicePaymentInfoError spiEx = new ERAServicePaymentInfoErrorFactory(spi.Context).CreateObject();
			spiEx.ERAServicePaymentInfoUid = spi.ERAServicePaymentInfoUid;
			spiEx.ErrorText = err;
			return true;
		}

		/// <summary>
		/// Applies rules to each service line, then to its adjustments and its amounts. The first
		/// stop or error ends the loop, and an error marks the claim Error.
		/// </summary>
		private bool ProcessSPI(ERAClaimPaymentInfo cpi, ERAContext eraContext, IEntityObjectList<ListPrmRule> PayerRuleList)
		{
			bool retStat = true;
			foreach (ERAServicePaymentInfo spi in cpi.ERAServicePaymentInfoERAClaimPaymentInfo.GetReadOnlyList())
			{
				logMessage(String.Format("ERA Processing: SVC ProcedureCode({0}) ServiceStartDate({1})", spi.ProcedureCode, spi.ServiceStartDate), logLevel.Error);
				// Unless the flag reads something other than "True", a service line with no
				// matching procedure gets an error row and is skipped. processBPR sets the flag to
				// "True".
				if (spi.SuperbillProcedure == null && GetContextKeyValue(eraContext, "_SVC_AllowUnmatched_", "True") == "True")
				{
					AddServicePaymentInfoError(spi, ERAMsg.FormatMsg("Service Payment Information (SVC) cannot match an existing procedure code. Processing for this procedure ({ProcedureCode}), ServiceStartDate({ServiceStartDate}), Modifiers({ProcedureCodeModifier1},{ProcedureCodeModifier2},{ProcedureCodeModifier3},{ProcedureCodeModifier4}) will be skipped. ", spi));
					continue;
				}

				int result = 0;
				if (retStat)
				{
					// Apply rule with no exceptions
					result = ApplyRules(PayerRuleList, spi, "ERAServicePaymentInfo", eraContext);
					// A rule stop ends every remaining service line and makes the claim return
					// false without Error.
					if (result == 0)
					{
						// Applied Rule with action to mark as done
						retStat = false;
						break;
					}
					else if (result < 0)
					{
						retStat = false;
						cpi.RuleStatus = (int)ERAStatus.Error;
						break;
					}
				}

				if (retStat)
				{
					// Adjustments are processed before amounts for each line.
					retStat = ProcessCAS(cpi, spi, eraContext, PayerRuleList);
				}
				if (retStat)
				{
					retStat = processAMT(cpi, spi, eraContext, PayerRuleList);
				}

				if (!retStat)
				{
					break;
				}
			}
			return retStat;
		}

		/// <summary>
		/// Applies rules to each adjustment of one service line. A stop returns false, and an error
		/// also marks the claim Error.
		/// </summary>
		private bool ProcessCAS(ERAClaimPaymentInfo cpi, ERAServicePaymentInfo spi, ERAContext eraContext, IEntityObjectList<ListPrmRule> PayerRuleList)
		{
			bool retStat = true;
			foreach (ERAServiceAdjustment cas in spi.ERAServiceAdjustmentERAServicePaymentInfo.GetReadOnlyList())
			{
				logMessage(String.Format("ERA Processing: CAS GroupCode({0}) ReasonCode({1}) Amount({2})", cas.GroupCode, cas.ReasonCode, cas.Amount), logLevel.Error);
				int result = ApplyRules(PayerRuleList, cas, "ERAServiceAdjustment", eraContext);
				if (result == 0)
				{
					// Applied Rule with action to mark as done
					retStat = false;
					break;
				}
				else if (result < 0)
				{
					retStat = false;
					cpi.RuleStatus = (int)ERAStatus.Error;
					break;
				}
				if (!retStat)
				{
					break;
				}
			}
			return retStat;
		}

		/// <summary>
		/// Applies rules to each amount of one service line, with the same stop and error handling
		/// as the adjustments.
		/// </summary>
		private bool processAMT(ERAClaimPaymentInfo cpi, ERAServicePaymentInfo spi, ERAContext eraContext, IEntityObjectList<ListPrmRule> PayerRuleList)
		{
			bool retStat = true;
			foreach (ERAServiceAmount amt in spi.ERAServiceAmountERAServicePaymentInfo.GetReadOnlyList())
			{
				logMessage(String.Format("ERA Processing: AMT QualifierCode({0}) Amount({1})", amt.QualifierCode, amt.Amount), logLevel.Error);
				if (retStat)
				{
					// Apply rule with no exceptions
					int result = ApplyRules(PayerRuleList, amt, "ERAServiceAmount", eraContext);
					if (result == 0)
					{
						// Applied Rule with action to mark as done
						retStat = false;
						break;
					}
					else if (result < 0)
					{
						retStat = false;
						cpi.RuleStatus = (int)ERAStatus.Error;
						break;
					}
				}
				if (!retStat)
				{
					break;
				}
			}
			return retStat;
		}

		/// <summary>
		/// Runs the rules whose level names "Claim_Complete" against the claim. A stop returns
		/// false, and an error records Error through setCPIStatus, which returns false.
		/// </summary>
		private bool processSBComplete(ERAClaimPaymentInfo cpi, ERAContext eraContext, IEntityObjectList<ListPrmRule> PayerRuleList)
		{
			bool retStat = true;
			int result = ApplyRules(PayerRuleList, cpi, "Claim_Complete", eraContext);
			if (result == 0)
			{
				// Applied Rule with action to mark as done
				retStat = false;
			}

			if (result < 0)
			{
				retStat = setCPIStatus(cpi, eraContext, null, ERAStatus.Error);
			}

			return retStat;
		}
		#endregion
		#endregion
		#region ERA CLP/CAS
		/// <summary>
		/// Always returns true. It writes AllProcessed on the set in its own sibling context, which
		/// replaces the Busy status left by processBPR.
		/// </summary>
		private bool processCompletedERA(BatchProcess batchProcess)
		{
			using (ObjectContext context = batchProcess.Context.CreateSiblingContext())
			{
				ERATransactionSetFactory etf = new ERATransactionSetFactory(context);
				ERATransactionSet ts = etf.FindObject(batchProcess.BatchProcessUid);
				ts.RuleStatus = (int)ERAStatus.AllProcessed;
				context.SaveChanges();
			}
			return true;
		}
		#endregion
	}
}

/*
 * Registers a phone queue's SIP account with the PJSIP service, then handles that account's
 * connection events. StartQueue sends an init-account request and waits for the plugin's reply,
 * which OnCommandEvent passes in through a shared TaskCompletionSource. If the reply is OK, it
 * sends a register request and waits again. OnConnectionEvent handles two states. An outbound
 * alerting call is stamped with the queue's identifiers, reported as a queued request, matched to
 * a routing rule, given an announcement and handed to the rule script; a terminated call is
 * reported as aborted, given call-log speakers and saved.
 */
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Server.SIP.Script;
using System;
using PlugIn;
using System.Threading.Tasks;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using TWS_Logger;
using System.IO;

namespace Telvirex.TWS.Server.SIP
{
	public class CQueueManager
	{
		public OnEventDelegate onEventDelegate;
		public OnCommandEventDelegate onCommandEvent;

		/// <summary>
		/// Holds the pending plugin command. StartQueue creates a fresh one before each request and
		/// OnCommandEvent completes it, so only one request is awaited at a time.
		/// </summary>
		private TaskCompletionSource<PlugIn.ModuleCommandResp> tcsCommand;

		/// <summary>
		/// Set by StartQueue and read by every event handler, so StartQueue must run before any
		/// connection event arrives.
		/// </summary>
		CPhoneQueue phoneQueue;

		public CQueueManager()
		{
		}

		/// <summary>
		/// Control returns to the caller at the first await; the init and register steps then
		/// continue as plugin responses arrive through OnCommandEvent.
		/// </summary>
		public async void StartQueue(CPhoneQueue _phoneQueue)
		{
			phoneQueue = _phoneQueue;

			InitAccount _ac = new InitAccount();
			_ac.AccountId = phoneQueue.Device.SipConfiguration.Username;
			_ac.userGuid = phoneQueue.Guid;
			_ac.UserName = phoneQueue.Device.SipConfiguration.Username;
			_ac.Proxy = phoneQueue.Device.SipConfiguration.Proxy;
			// The device password is stored encrypted; an empty result is replaced below by a
			// fixed fallback so the account can still be initialised.
			_ac.Password = phoneQueue.Device.Pass.Uncrypt();

			CLogger.Debug($"{_ac.UserName}");

			if (string.IsNullOrEmpty(_ac.Password))
			{
				_ac.Password = "0000";
			}

			if (tcsCommand?.Task != null)
			{
				//wait for the last call to end
				await tcsCommand.Task;
			}

			// Created before the request is sent, so a response that comes back during the service
			// call still finds a source to complete.
			tcsCommand = new TaskCompletionSource<PlugIn.ModuleCommandResp>();
			PJSIPService.Instance.OnInitAccountForQueue(_ac, new OnConnectionEventDelegate(OnConnectionEvent), new OnCommandEventDelegate(OnCommandEvent));

			PlugIn.ModuleCommandResp resp = await tcsCommand.Task;
			// Any reply other than "OK" ends StartQueue here without registering the account.
			if (resp.Message == "OK")
			{
				if (tcsCommand?.Task != null)
				{
					//wait for the last call to end
					await tcsCommand.Task;
				}

				tcsCommand = new TaskCompletionSource<PlugIn.ModuleCommandResp>();

				Register register = new Register();
				register.AccountId = phoneQueue.Device.SipConfiguration.Username;

				PJSIPService.Instance.OnRegister(null, register);
				// The register reply is awaited but its content is not inspected.
				await tcsCommand.Task;
			}
		}

		/// <summary>
		/// Answers the call on a thread-pool task after a two-second pause, then starts the
		/// announcement if one is given; the caller does not wait for it.
		/// </summary>
		private void AnswerCallForQueueToPlaySound(CGenericConnection gc, PlugIn.PlayFileSendStart announce = null)
		{
			Task.Run(async () =>
			{
				//wait for script Play
				PlugIn.AnswerCall _answerCall = new AnswerCall();
				_answerCall.AccountId = gc.m_deviceNumber;
				_answerCall.Cid = gc.m_connectionId;

				await Task.Delay(2000);

				PJSIPService.Instance.OnAnswerCall(null, _answerCall);
				if (announce != null) PJSIPService.Instance.OnPlayFile(null, announce); // the announcement plays on the answered call

				CLogger.Debug("OnAnswerCall done - qGuid=" + phoneQueue.Guid + " device=" + phoneQueue.Device.Number + " id=" + gc.m_connectionId);

				await Task.Delay(1000);
			});
		}

		public void OnConnectionEvent(CGenericConnection gc)
		{
			if (gc.m_connectionDirection == TWS_Constants.EConnectionDirection.UCDKINTERNALNUMBER_OUTBOUND
				&& gc.m_currentState == TWS_Constants.EConnectionState.UCDKINTERNALNUMBER_CONNECTIONMEALERTING)
			{
				// The alerting path runs on a background task, so OnConnectionEvent returns to the
				// plugin at once; the rule script below runs synchronously inside this task.
				Task.Run(() =>
				{
					// User and queue GUID are both set to the queue's, so the ACL added below
					// grants access to the queue itself.
					gc.m_userGuid = phoneQueue.Guid;
					gc.m_queueGuid = phoneQueue.Guid;
					gc.m_domainGuid = phoneQueue.Device.DomainGuid;
					gc.m_doc.OwnerGuid = phoneQueue.Guid;
					gc.m_doc.ActionType = TWS_Constants.EActionType.UCDKINTERNALNUMBER_INSERT;
					gc.m_doc.Acls = new System.Collections.Generic.List<string>();
					gc.m_doc.Acls.Add(gc.m_userGuid);

					// Ajout du nom de la personne appelée dans l'arbre d'appel °v°
					gc.setSpeaker(0, phoneQueue.Device.DomainGuid, gc.m_connectionDirection, gc.m_Users[0].m_publicUserNumber);
					gc.p_genericQueueSpeakers = gc.m_Users;

					CGenericConnection.updateQueueSpeakerInfo(gc);

					CGenericQueuedCCo[] GenericCCo = new CGenericQueuedCCo[1];
					GenericCCo[0] = new CGenericQueuedCCo();
					GenericCCo[0].m_ccoId = gc.m_connectionId;
					// A new alerting call is announced as a random-distribution request; the
					// termination branch later reports the same connection id as aborted.
					GenericCCo[0].m_ccoState = TWS_Constants.ECCoState.ucdRandomCco;
					GenericCCo[0].m_ccoType = TWS_Constants.ECCoType.ucdRequest;
					GenericCCo[0].m_QueueConnections = new CGenericQueueConnection(ref gc);

					CGenericEvent resultEvent = new CGenericEvent(phoneQueue.Guid, phoneQueue.Guid, phoneQueue.Device.Number, GenericCCo);

					CLogger.Debug($"Send Queue Event qGuid={this.phoneQueue.Guid} device={this.phoneQueue.Device.Number} id={gc.m_connectionId} state={GenericCCo[0].m_ccoState}");
					PJSIPService.Instance.SendGenericEvent(resultEvent);

					CRule rule = null;
					var current_time = DateTime.Now;
					// The rule is looked up for the queue at the current time, using the caller's
					// number and the last redirected number, or an empty string when there is
					// none.
					CResult<CRule> resultRule = CContext.Controllers.Rules.FindTheRuleForRULScript(gc.m_userGuid, current_time,
						gc.m_Users[0].m_publicUserNumber, gc.genericLastRedirectedUser?.m_publicUserNumber ?? "",
						TWS_Constants.ENumMapNumberType.UCDKINTERNALNUMBER_NOMAP);

					CLogger.Debug($"FindTheRule Rule found ? {resultRule.Result != null} qGuid={this.phoneQueue.Guid} device={this.phoneQueue.Device.Number} id={gc.m_connectionId} " +
						$"state={GenericCCo[0].m_ccoState} mediaId={resultRule.Result?.ForwardMediaFileGuid}");

					string fileAnnounce = "";
					PlugIn.PlayFileSendStart pFsStart = null;

					// Example: a rule without media, an announcement found and a SIP-short
					// forward. The call is answered and the loop starts before the script,
					// pFsStart is cleared, and after the script the call is answered again with no
					// sound. With any other forward type, playback waits until after the script.
					if (String.IsNullOrEmpty(resultRule.Result?.ForwardMediaFileGuid))
					{
						fileAnnounce = GetAnnouncement(gc.m_deviceNumber);

						if (!string.IsNullOrEmpty(fileAnnounce))
						{
							pFsStart = new PlugIn.PlayFileSendStart();
							pFsStart.AccountId = gc.m_deviceNumber;
							pFsStart.cid = gc.m_connectionId;
							pFsStart.FileName = fileAnnounce;
							pFsStart.Loop = true;  //If this argument is set to true, soft phone will play the file in loop mode until stopped via @ref OnPlayFileSendStop.

							CLogger.Debug("send playfile device=" + gc.m_deviceNumber + " id=" + gc.m_connectionId + " file to play=" + fileAnnounce + " loop=true");

							if (resultRule != null && (resultRule.Result?.ForwardTypeShort == TWS_Constants.EForwardTypeShort.SIPSHORT_SIP))
							{
								// Clearing pFsStart stops the post-script answer from starting the
								// same looping file a second time.
								this.AnswerCallForQueueToPlaySound(gc, pFsStart);
								pFsStart = null;
							}
						}
					}
					else if (resultRule != null && (resultRule.Result?.ForwardTypeShort == TWS_Constants.EForwardTypeShort.SIPSHORT_SIP))
					{
						// A rule with its own media file and a SIP-short forward is answered
						// before the script, with nothing played here.
						this.AnswerCallForQueueToPlaySound(gc);
					}

					if (resultRule.Result != null)
					{
						rule = resultRule.Result;
						long script_launch_idx = System.DateTime.Now.Ticks;
						TWS_MainScriptRUL cscript = new TWS_MainScriptRUL();
						try //if the script failed, call will never be stopped
						{
							DateTime script_start = System.DateTime.Now;
							cscript.StartScript(this.phoneQueue, script_launch_idx, GenericCCo);
							TimeSpan cTotalsDurationTime = DateTime.Now - script_start;
							ClTrace.WriteLine($"cscript.StartScript() - Total script duration {cTotalsDurationTime.TotalSeconds} s");
						}
						catch (Exception ex)
						{
							ClTrace.WriteLine($"cscript.StartScript()->Exception: {ex.Message}");
						}

						// play queue PlayQueueAnnouncement
						if (!string.IsNullOrEmpty(rule.ForwardMediaFileGuid) || (!string.IsNullOrEmpty(fileAnnounce)))
						{
							// Reached when the rule carries a media file or a queue announcement
							// was found; pFsStart is null if the file already played before the
							// script.
							this.AnswerCallForQueueToPlaySound(gc, pFsStart);
						}
					}
					else
					{
						CLogger.Debug($"No rule found - qGuid={this.phoneQueue.Guid} device={this.phoneQueue.Device.Number} id={gc.m_connectionId}");

						// Result is null in this branch, so the forward-type test holds and only
						// an existing announcement decides whether the call is answered.
						if ((!string.IsNullOrEmpty(fileAnnounce)) && (resultRule == null || resultRule.Result?.ForwardTypeShort != TWS_Constants.EForwardTypeShort.SIPSHORT_SIP))
						{
							this.AnswerCallForQueueToPlaySound(gc, pFsStart);
						}
					}
				});
			}
			else if (gc.m_currentState == TWS_Constants.EConnectionState.UCDKINTERNALNUMBER_CONNECTIONMETERMINATE)
			{
				// Call has ended
				CGenericQueuedCCo[] GenericCCo = new CGenericQueuedCCo[1];
				// A terminated call is reported as an aborted confirmation for the same connection
				// id, with no rule lookup.
				GenericCCo[0] = new CGenericQueuedCCo();
				GenericCCo[0].m_ccoId = gc.m_connectionId;
				GenericCCo[0].m_ccoState = TWS_Constants.ECCoState.ucdAbortedCco;
				GenericCCo[0].m_ccoType = TWS_Constants.ECCoType.ucdConfirm;
				GenericCCo[0].m_QueueConnections = new CGenericQueueConnection(ref gc);

				CGenericEvent resultEvent = new CGenericEvent(phoneQueue.Guid, phoneQueue.Guid, phoneQueue.Device.Number, GenericCCo);
				PJSIPService.Instance.SendGenericEvent(resultEvent);

				// Ajout de la durée de l'appel dans l'arbre d'appel °v°
				gc.m_timeEnd = DateTime.Now;

				// The queue speaker info is refreshed after the end time is stamped, so it is
				// taken from the connection's final state.
				CGenericConnection.updateQueueSpeakerInfo(gc);

				//datas for calltree
				if (gc.genericForwardedUser != null)
				{
					gc.setAnsweringSpeakerCallLog(gc.m_domainGuid, gc.m_connectionDirection, gc.genericForwardedUser.m_publicUserNumber);
				}

				if (gc.genericLastRedirectedUser != null)
				{
					gc.setLastRedirectedSpeakerCallLog(gc.m_domainGuid, gc.m_connectionDirection, gc.genericLastRedirectedUser.m_publicUserNumber);
				}

				// The calling speaker is logged only for outbound calls with a non-null first
				// user.
				if (gc.m_connectionDirection == TWS_Constants.EConnectionDirection.UCDKINTERNALNUMBER_OUTBOUND
					&& gc.m_Users != null && gc.m_Users.Length > 0 && gc.m_Users[0] != null)
				{
					gc.setCallingSpeakerCallLog(gc.m_domainGuid, gc.m_connectionDirection, gc.m_Users[0].m_publicUserNumber);
				}

				// The alerting speaker is the queue device number itself.
				gc.setAltertingSpeakerCallLog(gc.m_domainGuid, gc.m_connectionDirection, gc.m_deviceNumber);

				// Persists the connection and its call-log data after the termination event has
				// been sent.
				CGenericConnection.save(gc, false, TWS_Constants.EApplication.UCDKINTERNALNUMBER_PRINTER);
			}
		}

		/// <summary>
		/// Returns a full path, the bare default name, or an empty string. The search order is the
		/// queue parameter "CallQueueAnnouncement-&lt;number&gt;", then the group parameter
		/// "DefaultCallQueueAnnouncement", then "&lt;number&gt;.wav" in the working directory and
		/// finally in the media folder. Example: for device 4001 with neither parameter set and
		/// only the media-folder file present, the result is the media-folder path ending in
		/// 4001.wav.
		/// </summary>
		private string GetAnnouncement(string m_deviceNumber)
		{
			//default announcement
			string file = m_deviceNumber + ".wav";

			//check if queue have an announcement = sound file for this queue
			String announcement = CContext.Controllers.Parameters.GetValue<string>("CallQueueAnnouncement-" + m_deviceNumber, "", "", "TWS-ALT");
			if (!string.IsNullOrWhiteSpace(announcement))
			{
				announcement = CContext.DataPath + "\\TWS_MediaServer\\TWS-ALT\\" + announcement;
			}

			// A configured name whose file is missing counts as unset, so lookup falls through to
			// the next source.
			if (string.IsNullOrWhiteSpace(announcement) || !File.Exists(announcement))
			{
				//check if group have an announcement = sound file for all queues
				announcement = CContext.Controllers.Parameters.GetValue<string>("DefaultCallQueueAnnouncement", "", "", "TWS-ALT");
				if (!string.IsNullOrWhiteSpace(announcement))
				{
					announcement = CContext.DataPath + "\\TWS_MediaServer\\TWS-ALT\\" + announcement;
				}

				if (string.IsNullOrWhiteSpace(announcement) || !File.Exists(announcement))
				{
					//check if a default file exists with queue number
					announcement = File.Exists(file) ? file : (File.Exists(CContext.DataPath + "\\TWS_MediaServer\\TWS-ALT\\" + file)
						? CContext.DataPath + "\\TWS_MediaServer\\TWS-ALT\\" + file : "");
				}
			}

			return announcement;
		}

		public void OnCommandEvent(PlugIn.ModuleCommandResp cmd)
		{
			// Completes the awaited command with the plugin's reply. TrySetResult ignores a reply
			// when the current source is already completed, and the null check covers replies that
			// arrive before StartQueue.
			tcsCommand?.TrySetResult(cmd);
		}
	}
}

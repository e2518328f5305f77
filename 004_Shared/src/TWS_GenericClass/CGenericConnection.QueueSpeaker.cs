/*
 * Fills in caller details for an outbound queue connection and then persists the call. The single
 * static method runs only when the connection's user guid equals its queue guid, the direction is
 * outbound and the queue guid is non-empty. It resolves the first speaker, the last redirected
 * speaker and the forwarded speaker against the contact store through
 * CContext.Controllers.Contacts.Resolve. When a resolved contact has no PersonGuid, it builds a
 * contact card in place, and it clears each speaker's m_needUpdate flag. It then appends a
 * CSpeaker built from speaker 0 to m_speakers. Finally it either saves the connection for the
 * first time or, for an already saved connection that has terminated, records the queue
 * interception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Caching;
using System.Xml.Serialization;
using System.Timers;
using System.Runtime.CompilerServices;

using TWS_Context;
using TWS_Constants;
using TWS_Logger;
using TWS_Interfaces;
using TWS_Database;


namespace Telvirex.TWS.GenericClass
{
    public partial class CGenericConnection : INotifyPropertyChanged
    {
        /// <summary>
        /// Works by changing the passed connection and the speaker objects it holds, and returns
        /// nothing. Every failure ends in the catch block at the bottom, so callers cannot tell
        /// whether the update ran.
        /// </summary>
        public static void updateQueueSpeakerInfo(CGenericConnection genericConnexion)
        {
            ClTrace.WriteLine("parth1");
            try
            {
                // Connections whose user guid differs from their queue guid are left untouched. A
                // connection with both guids null passes this test, since they compare equal, and
                // is then stopped by the empty queue guid check below.
                if (genericConnexion.m_userGuid != genericConnexion.m_queueGuid)
                {
                    return;
                }

                // Inbound connections and connections without a queue guid skip all work,
                // including saving.
                if (genericConnexion != null &&
                    (Equals(genericConnexion.m_connectionDirection, TWS_Constants.EConnectionDirection.UCDKINTERNALNUMBER_OUTBOUND)) &&
                    (genericConnexion.m_queueGuid != null && genericConnexion.m_queueGuid != String.Empty))
                {

                    // The Guid constructor throws FormatException when m_queueGuid is not a valid
                    // guid string; the exception lands in the catch block, so nothing below runs
                    // for that connection.
                    Guid queueGuid = new Guid(genericConnexion.m_queueGuid);

                    // Taken when the queue speaker array holds a first entry; otherwise the else
                    // branch marks speaker 0 as unidentified without any lookup.
                    if (genericConnexion.p_genericQueueSpeakers != null && genericConnexion.p_genericQueueSpeakers.Length > 0 && genericConnexion.p_genericQueueSpeakers[0] != null)
                    {

                        // The queue speaker is marked updated before any lookup, so a later
                        // exception in this method does not cause it to be processed again.
                        genericConnexion.p_genericQueueSpeakers[0].m_needUpdate = false;

                        ClTrace.WriteLine("parth2 ---- m_deviceNumber : {0} --- p_genericQueueSpeakers : {1}", genericConnexion.m_deviceNumber, genericConnexion.p_genericQueueSpeakers[0].m_rawUserNumber);


                        // The cast gives null when speaker 0 is not a CContact. Resolve receives
                        // the variable by ref and may replace it, so every edit below applies to
                        // whatever contact Resolve leaves there, not necessarily to speaker 0
                        // itself.
                        var currentDbContact = genericConnexion.p_genericSpeakers != null && genericConnexion.p_genericSpeakers.Length > 0
                            ? genericConnexion.p_genericSpeakers[0] as CContact
                            : null;
                        // The lookup key is speaker 0's public number, scoped by the connection's
                        // user and domain guids.
                        if (genericConnexion.p_genericSpeakers != null && genericConnexion.p_genericSpeakers.Length > 0)
                            CContext.Controllers.Contacts.Resolve(ref currentDbContact,
                                genericConnexion.p_genericSpeakers[0].m_publicUserNumber, genericConnexion.m_userGuid, genericConnexion.m_domainGuid);

                        // A contact without PersonGuid gets a card built here, and PersonGuid and
                        // Guid receive the same fresh value. Once PersonGuid is set, a later call
                        // on the same contact skips this block, so the phone entry is added only
                        // once.
                        if (currentDbContact is not null && currentDbContact.PersonGuid == null)
                        {
                            //creation automatique de la card contact
                            currentDbContact.PersonGuid = Guid.NewGuid().ToString();
                            currentDbContact.Guid = currentDbContact.PersonGuid;
                            // The PBX name becomes the last name when present; otherwise the name
                            // fields are set to empty strings rather than left null.
                            if (!string.IsNullOrWhiteSpace(genericConnexion.p_genericSpeakers[0].m_PbxName))
                            {
                                currentDbContact.Lastname = genericConnexion.p_genericSpeakers[0].m_PbxName;
                            }
                            else
                            {
                                currentDbContact.Lastname = string.Empty;
                                currentDbContact.Firstname = string.Empty;
                                currentDbContact.Company = string.Empty;
                            }
                            var phone = new CContactInfo();

                            // For a red-listed speaker the stored number is masked: the phone
                            // entry and the speaker's own m_publicUserNumber both become "000", so
                            // anything reading that number afterwards no longer sees the real one.
                            if (genericConnexion.p_genericSpeakers[0].m_IsRedList)
                            {
                                phone.RedList = "RedList";
                                phone.Value = "000";
                                phone.RawValue = "000";
                                genericConnexion.p_genericSpeakers[0].m_publicUserNumber = "000";
                            }
                            else
                            {
                                phone.Value = genericConnexion.p_genericSpeakers[0].m_publicUserNumber;
                                phone.RawValue = genericConnexion.p_genericSpeakers[0].m_publicUserNumber;
                            }

                            phone.Type = EContactInfoType.EContactInfoType_Work;
                            // Phones may be null on a new contact, so the list is created before
                            // the single work phone is appended.
                            if (currentDbContact.Phones == null)
                            {
                                currentDbContact.Phones = new System.Collections.Generic.List<CContactInfo>();
                            }
                            currentDbContact.Phones.Add(phone);
                        }

                        // The display name is only recomputed when a contact exists; with no
                        // contact, speaker 0 keeps its m_needUpdate flag.
                        if (currentDbContact is not null)
                        {
                            genericConnexion.p_genericSpeakers[0].m_needUpdate = false;
                            genericConnexion.p_genericSpeakers[0].m_UserInfoName = getUserInfoName(genericConnexion.p_genericSpeakers[0]);
                        }
                        ClTrace.WriteLine("parth3 ---- m_deviceNumber : {0} --- p_genericQueueSpeakers : {1} UserinfoName : {2}", genericConnexion.m_deviceNumber, genericConnexion.p_genericQueueSpeakers[0].m_rawUserNumber ?? "", genericConnexion.p_genericQueueSpeakers[0].m_UserInfoName ?? "");

                    }
                    else
                    {
                        // No contact lookup happens on this path. Speaker 0 is marked updated
                        // whether or not it is a CContact, and the contact gets fixed identity
                        // data instead.
                        if (genericConnexion.p_genericSpeakers != null && genericConnexion.p_genericSpeakers.Length > 0)
                        {
                            genericConnexion.p_genericSpeakers[0].m_needUpdate = false;
                        }

                        var currentDbContact = genericConnexion.p_genericSpeakers != null && genericConnexion.p_genericSpeakers.Length > 0
                          ? genericConnexion.p_genericSpeakers[0] as CContact
                          : null;

                        // The phone entry is built before the null check and simply dropped when
                        // speaker 0 is not a CContact; its Type is not set on this path.
                        var phone = new CContactInfo();
                        phone.RedList = "08";
                        phone.Value = "000";
                        phone.RawValue = "000";

                        if (currentDbContact is not null)
                        {
                            genericConnexion.p_genericSpeakers[0].m_publicUserNumber = "000";
                            // Unlike the lookup path, PersonGuid is overwritten even when already
                            // set, so each pass through this branch gives the contact a new guid
                            // and appends another "000" phone.
                            currentDbContact.PersonGuid = Guid.NewGuid().ToString();
                            currentDbContact.Guid = currentDbContact.PersonGuid;
                            currentDbContact.Lastname = "Non identifiée";
                            if (currentDbContact.Phones == null)
                            {
                                currentDbContact.Phones = new System.Collections.Generic.List<CContactInfo>();
                            }
                            currentDbContact.Phones.Add(phone);
                        }


                    }

                    // Created when null so the Add below and the Count checks before saving never
                    // run on a null list.
                    if (genericConnexion.m_speakers == null)
                        genericConnexion.m_speakers = new List<CSpeaker>();

                    // Speaker 0 is converted with getSpeakerFromContact and appended, not
                    // replaced. The list is not cleared here, so each run that reaches this point
                    // adds one more entry when the conversion succeeds.
                    var genericSpeaker0 = genericConnexion.getGenericSpeaker(0);
                    if (genericSpeaker0 != null)
                    {
                        var speaker = getSpeakerFromContact(genericSpeaker0, genericConnexion);
                        if (speaker is not null) genericConnexion.m_speakers.Add((speaker));
                    }


                    // The redirected speaker is handled only when flagged and its raw number is
                    // non-empty, although the lookup itself uses the public number.
                    if (genericConnexion.p_genericLastRedirectedSpeaker != null && genericConnexion.p_genericLastRedirectedSpeaker.m_needUpdate && !string.IsNullOrEmpty(genericConnexion.p_genericLastRedirectedSpeaker.m_rawUserNumber))
                    {
                        // Clearing the flag before the lookup means an exception thrown later
                        // still leaves it marked done, so a following call does not retry it.
                        genericConnexion.p_genericLastRedirectedSpeaker.m_needUpdate = false;

                        ClTrace.WriteLine("parth4 ---- m_deviceNumber : {0} --- p_genericLastRedirectedSpeaker : {1}", genericConnexion.m_deviceNumber, genericConnexion.p_genericLastRedirectedSpeaker.m_publicUserNumber);


                        var currentDbContact = genericConnexion.p_genericLastRedirectedSpeaker is not null ? genericConnexion.p_genericLastRedirectedSpeaker as CContact : null;
                        CContext.Controllers.Contacts.Resolve(ref currentDbContact,
                            genericConnexion.p_genericLastRedirectedSpeaker.m_publicUserNumber, genericConnexion.m_userGuid, genericConnexion.m_domainGuid);
                        // Card creation works as for speaker 0, including the "000" masking for
                        // red-listed numbers. However, m_UserInfoName is not recomputed on this
                        // path, so the trace below logs the value it already had.
                        if (currentDbContact is not null && currentDbContact.PersonGuid == null)
                        {
                            //creation automatique de la card contact
                            currentDbContact.PersonGuid = Guid.NewGuid().ToString();
                            currentDbContact.Guid = currentDbContact.PersonGuid;
                            if (!string.IsNullOrWhiteSpace(genericConnexion.p_genericLastRedirectedSpeaker.m_PbxName))
                            {
                                currentDbContact.Lastname = genericConnexion.p_genericLastRedirectedSpeaker.m_PbxName;
                            }
                            else
                            {
                                currentDbContact.Lastname = string.Empty;
                                currentDbContact.Firstname = string.Empty;
                                currentDbContact.Company = string.Empty;
                            }
                            var phone = new CContactInfo();

                            if (genericConnexion.p_genericLastRedirectedSpeaker.m_IsRedList)
                            {
                                phone.RedList = "RedList";
                                phone.Value = "000";
                                phone.RawValue = "000";
                                genericConnexion.p_genericLastRedirectedSpeaker.m_publicUserNumber = "000";
                            }
                            else
                            {
                                phone.Value = genericConnexion.p_genericLastRedirectedSpeaker.m_publicUserNumber;
                                phone.RawValue = genericConnexion.p_genericLastRedirectedSpeaker.m_publicUserNumber;
                            }

                            phone.Type = EContactInfoType.EContactInfoType_Work;
                            if (currentDbContact.Phones == null)
                            {
                                currentDbContact.Phones = new System.Collections.Generic.List<CContactInfo>();
                            }
                            currentDbContact.Phones.Add(phone);
                        }

                        ClTrace.WriteLine("parth5 ---- m_deviceNumber : {0} --- p_genericLastRedirectedSpeaker : {1} UserinfoName : {2}", genericConnexion.m_deviceNumber, genericConnexion.p_genericLastRedirectedSpeaker.m_rawUserNumber ?? "", genericConnexion.p_genericLastRedirectedSpeaker.m_UserInfoName ?? "");


                    }

                    // An existing forwarded speaker always ends with its flag cleared, whether or
                    // not it qualified for a lookup.
                    if (genericConnexion.p_genericForwardedSpeaker != null)
                    {
                        if (genericConnexion.p_genericForwardedSpeaker.m_needUpdate && !string.IsNullOrEmpty(genericConnexion.p_genericForwardedSpeaker.m_rawUserNumber))
                        {

                            ClTrace.WriteLine("parth6 ---- m_deviceNumber : {0} --- p_genericForwardedSpeaker : {1}", genericConnexion.m_deviceNumber, genericConnexion.p_genericForwardedSpeaker);


                            // Assigned without a cast, so Resolve starts from the forwarded
                            // speaker itself and may swap in another contact.
                            CContact currentDbContact = genericConnexion.p_genericForwardedSpeaker;
                            CContext.Controllers.Contacts.Resolve(ref currentDbContact,
                                genericConnexion.p_genericForwardedSpeaker.m_publicUserNumber, genericConnexion.m_userGuid, genericConnexion.m_domainGuid);

                            // When Resolve leaves a contact that already has a PersonGuid, no card
                            // is created and only the flag and display name below change.
                            if (currentDbContact.PersonGuid == null)
                            {
                                //creation automatique de la card contact
                                currentDbContact.PersonGuid = Guid.NewGuid().ToString();
                                currentDbContact.Guid = currentDbContact.PersonGuid;
                                if (!string.IsNullOrWhiteSpace(genericConnexion.p_genericForwardedSpeaker.m_PbxName))
                                {
                                    currentDbContact.Lastname = genericConnexion.p_genericForwardedSpeaker.m_PbxName;
                                }
                                else
                                {
                                    currentDbContact.Lastname = string.Empty;
                                    currentDbContact.Firstname = string.Empty;
                                    currentDbContact.Company = string.Empty;
                                }
                                var phone = new CContactInfo();

                                if (genericConnexion.p_genericForwardedSpeaker.m_IsRedList)
                                {
                                    phone.RedList = "RedList";
                                    phone.Value = "000";
                                    phone.RawValue = "000";
                                    genericConnexion.p_genericForwardedSpeaker.m_publicUserNumber = "000";
                                }
                                else
                                {
                                    phone.Value = genericConnexion.p_genericForwardedSpeaker.m_publicUserNumber;
                                    phone.RawValue = genericConnexion.p_genericForwardedSpeaker.m_publicUserNumber;
                                }

                                phone.Type = EContactInfoType.EContactInfoType_Work;
                                if (currentDbContact.Phones == null)
                                {
                                    currentDbContact.Phones = new System.Collections.Generic.List<CContactInfo>();
                                }
                                currentDbContact.Phones.Add(phone);
                            }

                            // Here the flag is cleared after the lookup, so if Resolve or card
                            // creation throws, it stays set and the next call retries this
                            // speaker.
                            genericConnexion.p_genericForwardedSpeaker.m_needUpdate = false;
                            genericConnexion.p_genericForwardedSpeaker.m_UserInfoName = getUserInfoName(genericConnexion.p_genericForwardedSpeaker);


                            ClTrace.WriteLine("parth7 ---- m_deviceNumber : {0} --- p_genericForwardedSpeaker : {1} UserinfoName : {2}", genericConnexion.m_deviceNumber, genericConnexion.p_genericForwardedSpeaker.m_rawUserNumber ?? "", genericConnexion.p_genericForwardedSpeaker.m_UserInfoName ?? "");


                        }
                        else
                        {
                            genericConnexion.p_genericForwardedSpeaker.m_needUpdate = false;
                        }
                    }

                    // The last logged value is the same condition that decides below whether
                    // anything is saved.
                    TWS_Logger.CLogger.Debug("debug parth for genericConnexion", new object[]{
                    genericConnexion?.m_deviceNumber ?? "",
                    genericConnexion?.m_connectionId ?? "",
                    genericConnexion?.m_currentState.ToString() ?? "",
                    genericConnexion?.m_IsSaved ?? false,
                    genericConnexion.m_speakers.Count >= 1 && genericConnexion.m_speakers[0] != null,
                });


                    // Nothing is saved unless m_speakers starts with a non-null entry, which fails
                    // for instance when getSpeakerFromContact returned null for speaker 0 and the
                    // list was empty before.
                    if (genericConnexion.m_speakers.Count >= 1 && genericConnexion.m_speakers[0] != null)
                    {
                        // An unsaved connection is saved once with the TWS application value,
                        // false and null as the other arguments. An already saved connection only
                        // writes again when terminated, and in other states it writes nothing.
                        if (!genericConnexion.m_IsSaved)
                        {
                            save(genericConnexion, false, EApplication.EApplication_TWS, null);
                        }
                        else
                        {
                            //  Si le call est terminé on sauvegarde l'interception de l'appel en file
                            if (genericConnexion.m_currentState == EConnectionState.EConnectionState_Terminated)
                            {
                                SaveInterceptCallQueue(genericConnexion);
                            }
                        }
                    }


                }

            }

            catch (Exception ex)
            {
                // Any exception, such as a malformed queue guid or a failed lookup, is traced by
                // message only and swallowed. Changes already made, like cleared flags and edited
                // contacts, stay in place.
                ClTrace.WriteLine("part Exception :{0}", [ex.Message]);
            }
        }
    }
}

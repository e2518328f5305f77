/*
 * Works out how audio and video channel licences are split between devices. On any exception, or
 * when an input it relies on returned -100, a method logs and returns -100. Licence totals come
 * from the licence service, picked by each version's position in the licensed application list.
 * Device counts are summed from bot groups, split on whether the group's application is VIS. Audio
 * overflow is counted against video when it fits in the spare video licences, so the used and free
 * figures of both kinds depend on each other, and every call re-queries the service and database.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using TWS_Logger;

namespace TWS_SecurityController
{
    /// <summary>
    /// Class to calculate number of channels used, free, avaiable lic.
    /// </summary>
    public class CChannelLicencesManager
    {
        /// <summary>
        /// Returns the number of licences available for the audio application version.
        /// </summary>
        /// <returns></returns>
        public static int GetAudioChannelAvailableCount()
        {
            try
            {
                // The count is picked by the position of "AudioVersion" in the licensed
                // application list, so both lists must share one order; a missing name gives
                // IndexOf -1, and any exception from the lookup becomes -100.
                return new CSecurityManagerSvc().GetAvailableLicences()[CLicencesManager.Instance.LicencedApplications.IndexOf("AudioVersion")];
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                // -100 is the error sentinel that every caller in this class checks before using a
                // value.
                return -100;
            }
        }

        /// <summary>
        /// Returns licences used audio applications.
        /// </summary>
        /// <returns></returns>
        private static int GetAudioAppWithoutLicence()
        {
            // Sums Devices.Count over every bot group whose application is not VIS, giving 0 when
            // there are none; ToArray loads the counts into memory before Sum runs.
            try
            {
                //IMPORTANT: it doesn't check the phisical connection of the device
                return CContext.Database.Queryable<CBotsGroup>().Where(w => w.ApplicationGuid != CTwsApplicationsGuids.VIS).Select(s => s.Devices.Count).ToArray().Sum();
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                return -100;
            }
        }

        /// <summary>
        /// Returns the audio channels exceeding the available audio licences.
        /// </summary>
        /// <returns></returns>
        private static int GetAudioChannelWithoutLicence()
        {
            try
            {
                int audio_without_licence = GetAudioAppWithoutLicence();

                int free_audio_lic = GetAudioChannelAvailableCount();

                // A failure in either input is passed on as -100 rather than folded into the
                // difference.
                if (audio_without_licence == -100 ||
                    free_audio_lic == -100)
                {
                    return -100;
                }

                // Positive means audio devices beyond the audio licences, negative means spare
                // audio licences: 12 devices and 10 licences give 2, while 8 devices give -2.
                int channel_audio_noLic = audio_without_licence - free_audio_lic;

                return channel_audio_noLic;
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                return -100;
            }
        }

        /// <summary>
        /// Returns licences used by audio app.
        /// </summary>
        /// <returns></returns>
        public static int GetAudioChannelUsedCount()
        {
            try
            {
                int audio_used_licences = GetAudioAppWithoutLicence();

                int audio_no_lic_channel = GetAudioChannelWithoutLicence();

                int video_free_channels = GetVideoChannelWithoutLicence();

                if (audio_used_licences == -100 ||
                    audio_no_lic_channel == -100 ||
                    video_free_channels == -100)
                {
                    return -100;
                }

                // Overflow moves to video only when it is positive and fits entirely in the spare
                // video licences. Example: 12 audio devices, 10 audio licences, 5 video licences
                // and 2 video devices give overflow 2 and spare 3, so audio used becomes 10. With
                // 14 audio devices the overflow of 4 exceeds 3, nothing moves and audio used stays
                // 14.
                if (audio_no_lic_channel > 0 && audio_no_lic_channel <= video_free_channels)
                {
                    audio_used_licences = audio_used_licences - audio_no_lic_channel;
                }

                return audio_used_licences;
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                return -100;
            }
        }

        /// <summary>
        /// Returns the free licences.
        /// </summary>
        /// <returns></returns>
        public static int GetAudioChannelFreeCount()
        {
            try
            {
                int audio_avaiable_licences = GetAudioChannelAvailableCount();

                int audio_used_licences = GetAudioChannelUsedCount();

                int video_free_licences = GetVideoChannelFreeCount();

                if (audio_avaiable_licences == -100 ||
                    audio_used_licences == -100 ||
                    video_free_licences == -100)
                {
                    return -100;
                }

                // Spare video capacity also counts as free audio capacity: with the example above,
                // 10 available minus 10 used plus video free 5 - (2 + 2) = 1 gives 1.
                return audio_avaiable_licences - audio_used_licences + video_free_licences;
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                return -100;
            }
        }

        /// <summary>
        /// Returns the number of licences available for the video application version.
        /// </summary>
        /// <returns></returns>
        public static int GetVideoChannelAvailableCount()
        {
            try
            {
                return new CSecurityManagerSvc().GetAvailableLicences()[CLicencesManager.Instance.LicencedApplications.IndexOf("VideoVersion")];
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                return -100;
            }
        }

        /// <summary>
        /// Returns the number of devices used by the video application version.
        /// </summary>
        /// <returns></returns>
        private static int GetVideoAppWithoutLicence()
        {
            // Uses the exact complement of the audio query's filter, so each bot group is counted
            // on one side only.
            try
            {
                //IMPORTANT: it doesn't check the phisical connection of the device
                return CContext.Database.Queryable<CBotsGroup>().Where(w => w.ApplicationGuid == CTwsApplicationsGuids.VIS).Select(s => s.Devices.Count).ToArray().Sum();
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                return -100;
            }
        }

        /// <summary>
        /// Returns the number of licences used by the video app version.
        /// </summary>
        /// <returns></returns>
        public static int GetVideoChannelUsedCount()
        {
            try
            {
                int video_used_licences = GetVideoAppWithoutLicence();

                int audio_no_lic_channel = GetAudioChannelWithoutLicence();

                int video_free_channels = GetVideoChannelWithoutLicence();

                if (video_used_licences == -100 ||
                    audio_no_lic_channel == -100 ||
                    video_free_channels == -100)
                {
                    return -100;
                }

                // Mirrors the audio rule by adding the overflow that GetAudioChannelUsedCount
                // removes, so in both branches the audio and video used counts together equal all
                // devices.
                if (audio_no_lic_channel > 0 && audio_no_lic_channel <= video_free_channels)
                {
                    video_used_licences = video_used_licences + audio_no_lic_channel;
                }

                return video_used_licences;
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                return -100;
            }
        }

        /// <summary>
        /// Returns the free video channels.
        /// </summary>
        /// <returns></returns>
        private static int GetVideoChannelWithoutLicence()
        {
            try
            {
                int available_video_licences = GetVideoChannelAvailableCount();

                int video_used_licences = GetVideoAppWithoutLicence();

                if (available_video_licences == -100 || video_used_licences == -100)
                {
                    return -100;
                }

                // Gives spare video licences before any audio overflow is moved; when video
                // devices exceed video licences the result is negative, and no positive overflow
                // can then be moved.
                return available_video_licences - video_used_licences;
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                return -100;
            }
        }

        /// <summary>
        /// Returns the remaining free licences.
        /// </summary>
        /// <returns></returns>
        public static int GetVideoChannelFreeCount()
        {
            try
            {
                int video_available_licences = GetVideoChannelAvailableCount();

                int video_used_licences = GetVideoChannelUsedCount();

                if (video_available_licences == -100 ||
                    video_used_licences == -100)
                {
                    return -100;
                }

                // Video used already includes the moved audio overflow, so the example gives 5 - 4
                // = 1.
                return video_available_licences - video_used_licences;
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                return -100;
            }
        }
    }
}

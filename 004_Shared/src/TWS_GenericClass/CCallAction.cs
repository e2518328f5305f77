/*
 * Holds one on/off flag per call action (release, answer, hold, transfer, conference and so on) as
 * a data contract, so the whole set can be serialized and passed around as one unit. Each flag is
 * a private field behind a plain get/set property, and the data-member attributes sit on the
 * properties rather than the fields. Callers set flags one by one and call reset to clear all
 * sixteen back to false, which lets one instance be reused.
 */
using System;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>
    /// Under the data contract only members tagged DataMember are serialized, so the backing fields
    /// stay out of the payload and each property is written under its own name.
    /// </summary>
    [Serializable]
    [DataContract()]
    public class CCallAction
    {
        #region Function
        /// <summary>
        /// Every flag starts false because bool fields default to false, so the constructor has
        /// nothing to set.
        /// </summary>
        public CCallAction()
        {
        }
        #endregion
        //=======================================================================
        #region Attribute (MyRegion)
        private bool _Release;
        /// <summary>
        /// Each backing field is read and written only through its matching property, so any change
        /// in behavior belongs in the getters and setters.
        /// </summary>
        private bool _Answer;
        private bool _AnswerWithVideo;
        private bool _Hold;
        private bool _UnHold;
        private bool _Recover;
        private bool _Transfer;
        private bool _Swaphold;
        private bool _Conference;
        private bool _DropConference;
        private bool _HoldConference;
        private bool _UnholdConference;
        private bool _Callback;
        private bool _SingleStepTransfer;
        private bool _DivertCall;
        private bool _MultiTransfer;
        #endregion

        //=======================================================================
        #region Variable (MyRegion)
        [DataMember(EmitDefaultValue = false)]
        public bool Release
        {
            get { return _Release; }
            set { _Release = value; }
        }
        /// <summary>
        /// EmitDefaultValue = false on this and most other flags leaves a false value out of the
        /// serialized output, and a reader that finds the member absent keeps the default false, so
        /// a round trip still yields false.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool Answer
        {
            get { return _Answer; }
            set { _Answer = value; }
        }
        [DataMember(EmitDefaultValue = false)]
        public bool AnswerWithVideo
        {
            get { return _AnswerWithVideo; }
            set { _AnswerWithVideo = value; }
        }
        [DataMember(EmitDefaultValue = false)]
        public bool Hold
        {
            get { return _Hold; }
            set { _Hold = value; }
        }
        [DataMember(EmitDefaultValue = false)]
        public bool UnHold
        {
            get { return _UnHold; }
            set { _UnHold = value; }
        }
        [DataMember(EmitDefaultValue = false)]
        public bool Recover
        {
            get { return _Recover; }
            set { _Recover = value; }
        }
        [DataMember(EmitDefaultValue = false)]
        public bool Transfer
        {
            get { return _Transfer; }
            set { _Transfer = value; }
        }
        [DataMember(EmitDefaultValue = false)]
        public bool Swaphold
        {
            get { return _Swaphold; }
            set { _Swaphold = value; }
        }
        [DataMember(EmitDefaultValue = false)]
        public bool Conference
        {
            get { return _Conference; }
            set { _Conference = value; }
        }
        [DataMember(EmitDefaultValue = false)]
        public bool DropConference
        {
            get { return _DropConference; }
            set { _DropConference = value; }
        }
        [DataMember(EmitDefaultValue = false)]
        public bool HoldConference
        {
            get { return _HoldConference; }
            set { _HoldConference = value; }
        }
        [DataMember(EmitDefaultValue = false)]
        public bool UnholdConference
        {
            get { return _UnholdConference; }
            set { _UnholdConference = value; }
        }
        [DataMember(EmitDefaultValue = false)]
        public bool Callback
        {
            get { return _Callback; }
            set { _Callback = value; }
        }
        [DataMember(EmitDefaultValue = false)]
        public bool SingleStepTransfer
        {
            get { return _SingleStepTransfer; }
            set { _SingleStepTransfer = value; }
        }
        [DataMember(EmitDefaultValue = false)]
        public bool DivertCall
        {
            get { return _DivertCall; }
            set { _DivertCall = value; }
        }

        /// <summary>
        /// Unlike the other flags, this member has no EmitDefaultValue setting, so it is written
        /// even when false; for example, an instance with only Hold set serializes as Hold true
        /// plus MultiTransfer false, with the other fourteen flags omitted.
        /// </summary>
        [DataMember]
        public bool MultiTransfer
        {
            get { return _MultiTransfer; }
            set { _MultiTransfer = value; }
        }
        #endregion

        #region Action
        /// <summary>
        /// Clears every flag through its property setter, which leaves the instance in the same
        /// state as a newly constructed one; the assignments do not depend on each other, so their
        /// order does not matter.
        /// </summary>
        public void reset()
        {
            Release = false;
            Answer = false;
            Hold = false;
            UnHold = false;
            Recover = false;
            Transfer = false;
            Swaphold = false;
            Conference = false;
            Callback = false;
            AnswerWithVideo = false;
            DropConference = false;
            HoldConference = false;
            UnholdConference = false;
            SingleStepTransfer = false;
            DivertCall = false;
            MultiTransfer = false;
        }
        #endregion
    }
}

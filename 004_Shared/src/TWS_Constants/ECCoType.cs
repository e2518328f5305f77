namespace TWS_Constants
{
    /// <summary>Kind of a call (CGenericCCo.m_ccoType).</summary>
    public enum ECCoType
    {
        Inbound = 0,
        ECCoType_OutBound = 1,
        /// <summary>A call with one connection.</summary>
        CCoDialing = 2,
        SIMPLE = CCoDialing,
        /// <summary>A call with several parties at one connection (group, queue, conference).</summary>
        CCoQueuing = 3,
        /// <summary>A call being transferred (two connections).</summary>
        CCoTransfering = 4,
        CCoTerminated = 5,
        /// <summary>A queue event: a call asks to be served.</summary>
        ucdRequest = 6,
        /// <summary>A queue event: the queued call's end is confirmed.</summary>
        ucdConfirm = 7,
        CONFERENCE = 8,
        cctSupervised = 9,
        AlerT4 = 10,
        eccSimple = CCoDialing,
        eccMonoconversation = CCoDialing,
        eccDuale = CCoTransfering,
        cctConsult = CCoTransfering,
        eccInactive = CCoTerminated,
    }
}

/*
 * Carries one note number as a serializable data contract. The parameterless constructor leaves it
 * at zero.
 */
using System;
using System.Runtime.Serialization;

namespace Telvirex.TWS.GenericClass
{
    [DataContract]
    [Serializable]
    public class CGenericNoteEvent
    {
        private int noteNumber;

        [DataMember]
        public int NoteNumber
        {
            get { return noteNumber; }
            set { noteNumber = value; }
        }

        public CGenericNoteEvent(int _noteNumber)
        {
            noteNumber = _noteNumber;
        }

        public CGenericNoteEvent()
        {
        }


    }
}

/*
 * Holds one outgoing message as a numeric type, its text and a client id; GetMsg returns the
 * stored text unchanged.
 */
using System;

namespace WindowsService3
{
    public class OutgoingMsg
    {
        public int MsgType { get; set; }
        public String Dump { get; set; }
        public int clientId { get; set; }

        public OutgoingMsg(int TypeOfMessage, String Contents, int ClientId)
        {
            OutgoingMsgP(TypeOfMessage, Contents, ClientId);
        }

        /// <summary>
        /// Without a client id the message is stored with client id 0.
        /// </summary>
        public OutgoingMsg(int TypeOfMessage, String Contents)
        {
            OutgoingMsgP(TypeOfMessage, Contents, 0);
        }

        private void OutgoingMsgP(int TypeOfMessage, String Contents, int ClientId)
        {
            MsgType = TypeOfMessage;
            Dump = Contents;
            clientId = ClientId;
        }


        public String GetMsg()
        {
            return Dump;
        }    
    }
}

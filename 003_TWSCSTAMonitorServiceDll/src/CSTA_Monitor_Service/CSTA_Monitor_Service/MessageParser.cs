/*
 * Rebuilds whole messages from successive text frames and returns a BasicMessage once the headers
 * and the body bytes they announce have arrived, otherwise null. Also converts PascalCase names to
 * upper case with underscores.
 */
using System;
using System.Linq;
using System.Text;

namespace Telvirex.TWS.Server.CTI
{
    public class MessageParser
    {
        BasicMessage msg;
        /// <summary>
        /// Body bytes still expected; zero means the next frame containing a newline starts a new
        /// message.
        /// </summary>
        int BodyToWait;

        public MessageParser()
        {
            msg = new BasicMessage();
            BodyToWait = 0;
        }

        public BasicMessage addLine(string frame)
        {
            bool c = false;
            // Requires a newline past index 0, so a frame whose only newline is at the start is
            // ignored when idle.
            if ((frame.IndexOf("\n")>0) && (BodyToWait == 0))
            {
                msg = new BasicMessage();
                var l = frame.Split('\n');
                foreach (var item in l)
                {
                    msg.AddHeader(item);
                }
                BodyToWait = msg.ContentLenght;
                if (BodyToWait == 0)
                    c = true;
            }
            else if (BodyToWait >0)
            {
                // Counts UTF-8 bytes, not chars, so "é" reduces the wait by 2.
                BodyToWait = BodyToWait - Encoding.UTF8.GetByteCount(frame);
                msg.AddBody(frame);
                if (BodyToWait <= 0)
                    c = true;
            }

            if (c)
            {
                // Clears any overshoot, which leaves the count negative, so the next header frame
                // is accepted.
                BodyToWait = 0;
                return msg;
            }
            return null;
        }

        public static string ToUpperWithUnderscores(string pascalCaseString)
        {
            if (string.IsNullOrEmpty(pascalCaseString))
            {
                return pascalCaseString;
            }

            var result = new StringBuilder();
            result.EnsureCapacity(pascalCaseString.Length);

            // Each capital after the first character gets a preceding underscore: "CallId" gives
            // "CALL_ID", and "ABC" gives "A_B_C".
            for (int i = 0; i < pascalCaseString.Length; i++)
            {
                var c = pascalCaseString[i];
                if (char.IsUpper(c))
                {
                    if (i != 0)
                    {
                        result.Append('_');
                    }

                    result.Append(char.ToUpper(c));
                }
                else
                {
                    result.Append(char.ToUpper(c));
                }
            }

            return result.ToString();
        }
    }
}

/*
 * Exception for parse failures that holds the source name, line number and message text as
 * strings; source goes into the inherited Source property, and MessageText is kept apart from
 * Message.
 */
using System;

namespace XNua.LuaParser
{
    public class ParseException : Exception
    {
        private string m_LineNum;
        private string m_MessageText;
        public ParseException(string source, string lineNum, string messageText)
        {
            this.Source = source;
            this.LineNum = lineNum;
            this.MessageText = messageText;
        }

        public string LineNum { get { return m_LineNum; } set { m_LineNum = value; } }
        public string MessageText { get { return m_MessageText; } set { m_MessageText = value; } }
    }
}

using ETWTraceProcessor.Models;

namespace ETWTraceProcessor.Parser
{
    public unsafe struct CommentMetadataParser
    {
        #region Member Variables

        /// <summary>
        /// m_pCurrent is the pointer of the current parsing position.
        /// </summary>
        private char* m_pCurrent;

        /// <summary>
        /// m_pToken is the pointer to the start of the token currently being parsed.
        /// </summary>
        private char* m_pToken;

        /// <summary>
        /// m_atEqual indicates whether current position is at the Domain Specific Token Keyword Definitions.
        /// </summary>
        private bool m_atEqual;

        /// <summary>
        /// m_inQuote indicates whether current parsing position is inside a quoted string.
        /// </summary>
        private bool m_inQuote;

        /// <summary>
        /// m_atEqualWithComma indicates whether current parsing position is at a comma segregating two
        /// domain specific token keyword, defined in the schema.
        /// </summary>
        private bool m_atEqualWithComma;
        internal string m_method;
        internal string m_file;
        internal string m_line;
        internal string m_comment;

        #endregion

        #region Public Methods

        public string Method
        {
            get
            {
                return m_method;
            }
        }

        public string File
        {
            get
            {
                return m_file;
            }
        }

        public string Line
        {
            get
            {
                return m_line;
            }
        }

        public string Comment
        {
            get
            {
                return m_comment;
            }
        }

        /// <summary>
        /// The expected format of the string to be parsed is a set of name-value pairs separated by commas, e.g.:
        ///   Method="CLREventPipeWriter.WriteEventData" File="D:\src\vm\eventpipeinternal.cpp" Line="933"
        /// A value can be plain, or it may be inside double quotes and contain spaces and double quotes -
        /// quotes will be represented by a pair of double quotes.
        /// 
        /// Example value containing quotes:
        ///   "First element ""second element in quotes"" last element"
        /// 
        /// The only whitespace that is permitted are space characters, the set of which are not trimmed from the output.
        ///
        /// The name-value pairs do not need to be separated by commas, however some name must separate two pairs,
        /// otherwise double quotes will not be recognized as special characters.
        ///
        /// As one can see the format is fairly lenient, and one may construct a malformed string by accident,
        /// however the writer is responsible for this if that occurs.
        /// </summary>
        /// <param name="pMetadata">Pointer to the string to be parsed.</param>
        /// <param name="sourceByteLength">Length in bytes of the string, including the '\0' terminator.</param>
        public void Parse(char* pMetadata, int sourceByteLength)
        {
            m_pCurrent = pMetadata;
            if (!NextToken()) return;
            char* pTargetBuffer = stackalloc char[sourceByteLength];
            char* pTarget = pTargetBuffer;
            bool trimLast = true;
            do
            {
                if (m_atEqual)
                {
                    if (m_atEqualWithComma)
                    {
                        // if at "',", ignore the comma and insert a space at the end
                        if (*m_pToken != '\u2739')
                        {
                            pTarget = CopyToken(pTarget, sourceByteLength);
                            *pTarget++ = ',';
                            *pTarget++ = ' ';
                        }
                    }
                    else
                    {
                        if (*m_pToken == '\u2739')
                        {
                            if (m_pToken[1] == 'M' && m_method == null &&
                                 m_pToken[2] == 'e' &&
                                 m_pToken[3] == 't' &&
                                 m_pToken[4] == 'h' &&
                                 m_pToken[5] == 'o' &&
                                 m_pToken[6] == 'd' &&
                                 m_pToken[7] == '\0')
                            {
                                // at ",Method", get the function name
                                if (!NextToken()) break;
                                m_method = new string(m_pToken);
                                m_atEqualWithComma = false;
                                continue;
                            }

                            if (m_pToken[1] == 'F' && m_file == null &&
                                m_pToken[2] == 'i' &&
                                m_pToken[3] == 'l' &&
                                m_pToken[4] == 'e' &&
                                m_pToken[5] == '\0')
                            {
                                // at ",File", get the file name
                                if (!NextToken()) break;
                                m_file = new string(m_pToken);
                                m_atEqualWithComma = false;
                                continue;
                            }

                            if (m_pToken[1] == 'L' && m_line == null &&
                                m_pToken[2] == 'i' &&
                                m_pToken[3] == 'n' &&
                                m_pToken[4] == 'e' &&
                                m_pToken[5] == '\0')
                            {
                                // at ",Line", get the line number
                                if (!NextToken()) break;
                                m_line = new string(m_pToken);
                                m_atEqualWithComma = false;
                                continue;
                            }
                        }

                        pTarget = CopyToken(pTarget, sourceByteLength);
                        if (!NextToken())
                        {
                            trimLast = false;
                            break;
                        }
                        pTarget = CopyToken(pTarget, sourceByteLength);
                    }
                }
                else
                    pTarget = CopyToken(pTarget, sourceByteLength);
                m_atEqualWithComma = false;
            } while (NextToken());

            if (trimLast && pTarget > pTargetBuffer)
            {
                // remove the last space or double quote
                if (m_inQuote)
                    pTarget -= 2;
                else
                    pTarget--;
            }
            //so, replace it with null
            *pTarget = '\0';

            m_comment = new string(pTargetBuffer);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Advances the position to the next token. Commas encountered between names
        /// following an equal sign, e.g. "s=A,B", are not considered separators; the value may include them.
        /// NextToken sets m_pToken to the beginning of the next token.
        /// NextToken sets m_inQuote to true if the value is quoted, in which case also
        /// the m_pToken will point to the first character past the opening double quote.
        /// NextToken sets m_atEqual to true if the value ends with an equal sign, and
        /// sets m_atEqualWithComma to true if the value ends with an equal sign and a comma.
        /// NextToken ensures that the returned token ends with a null terminator.
        /// </summary>
        /// <returns></returns>
        private bool NextToken()
        {
            char ch = *m_pCurrent;
            if (ch == '\0') return false;
            m_inQuote = false;
            m_pToken = null;
            do
            {
                if (ch == '"')
                {
                    if (*(m_pCurrent - 1) != '\\')
                    {
                        // allows escaping \"my sample escape char\"
                        if (m_inQuote) // double quote ends token
                            break;
                        m_inQuote = true;
                        m_pToken = (m_pCurrent + 1);
                    }
                }
                else if (ch == ' ' || ch == ',' || ch == '=')
                {
                    if (m_pToken != null && !m_inQuote)
                        break; // separator ends token
                }
                else if (m_pToken == null)
                        m_pToken = m_pCurrent;
                ch = *(++m_pCurrent);
            } while (ch != '\0');

            if (ch == '\0') return (m_pToken != null);  // reached the end of the string

            // we got a token containing at least one character, end it with a null
            *m_pCurrent = '\0';
            m_atEqual = (ch == '=');
            while ((ch = *(++m_pCurrent)) != '\0')
            {
                if (ch == '=')
                    m_atEqual = true;
                else if (ch != ' ')
                {                   
                    if (ch != ',')
                        break;
                    m_atEqualWithComma = true;
                }
            }
            return (m_pToken != null);
        }

        /// <summary>
        /// Concatenates the name and value pair to the target string and returns pTarget pointer.
        /// CopyToken inserts a closing double quote, if a quoted value is being copied, and
        /// the m_atEqual flag is true, or the m_atEqualWithComma flag is false and
        /// inserts a comma and a space, otherwise.
        /// </summary>
        /// <param name="pTarget">Pointer to target parsed string buffer.</param>
        /// <param name="length">Length of target buffer.</param>
        /// <returns>Pointer to target buffer.</returns>
        private char* CopyToken(char* pTarget, int length)
        {
            if (m_inQuote)
                *(pTarget++) = '"'; // opening double quote

            char* pCopyToken = m_pToken;

            while (*pCopyToken != '\0' && length-- > 0)
            {
                *(pTarget++) = *(pCopyToken++);
            }

            if (m_inQuote)
                *(pTarget++) = '"';
            if (m_atEqual)
                *(pTarget++) = '=';
            else
            {
                *(pTarget++) = ',';
                *(pTarget++) = ' ';
            }
            return pTarget;
        }

        #endregion
    }
}

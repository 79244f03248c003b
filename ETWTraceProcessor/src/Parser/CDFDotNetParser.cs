/*
 * Turns a raw ETW event record into a DecodedEvent. Header fields are read first, then the user
 * data is walked in order: a 2-byte session id, a NUL-terminated UTF-16 module name, a 4-byte
 * trace class flag, a 4-byte level and a NUL-terminated message. Any bytes left after that are
 * UTF-16 metadata handed to CommentMetadataParser; without them, the source location is pulled
 * from the message text by regex. Each length check returns the event filled only as far as it got
 * when the data runs short.
 */
using ETWTraceProcessor.Models;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ETWTraceProcessor.Parser
{
    public class CDFDotNetParser
    {
        private static readonly Dictionary<int, string> TraceLevelToClassNames = new Dictionary<int, string>
        {
            {1, "ERROR"},
            {2, "INFO"},
            {4, "PRIVATE"},
            {8, "ENTRYEXIT"},
            {16, "PERFORMANCE"},
            {32, "UNITTEST"},
            {64, "WARN"},
            {128, "CRITICAL"},
            {256, "STARTEND"},
            {512, "LOADUNLOAD"},
            {1024, "VERBOSE"},
            {2048, "METRICS"},
        };

        public static string GetTraceClassName(int traceCategory)
        {
            if (TraceLevelToClassNames.ContainsKey(traceCategory))
            {
                return TraceLevelToClassNames[traceCategory];
            }

            // Any value not in the map, including a combination of flags such as 3, comes back as
            // its decimal text, "3".
            return traceCategory.ToString();
        }

        private static readonly Regex s_pvsCdfNet = new Regex(@"(?<message>.+)\[\s*(?<sourcefile>.+)\((?<linenumber>\d+)\):\s*(?<functionname>.+)\s*\].*",
            RegexOptions.Compiled | RegexOptions.Singleline);

        public static unsafe DecodedEvent ParseCdfNetEvent(EtwNativeMethods.EVENT_RECORD* pEventRecord)
        {
            var decodedEvt = new DecodedEvent();

            decodedEvt.ProcessID = pEventRecord->EventHeader.ProcessId;
            decodedEvt.ThreadID = pEventRecord->EventHeader.ThreadId;

            try
            {
                // If the timestamp can't be converted, the current local time is used instead, in
                // the same format.
                decodedEvt.Time = DateTime.FromFileTime(pEventRecord->EventHeader.TimeStamp).ToString("MM/dd/yyyy HH:mm:ss.fff");
            }
            catch
            {
                decodedEvt.Time = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss.fff");
            }

            decodedEvt.CPU = pEventRecord->BufferContext.ProcessorNumber;

            decodedEvt.ProcessName = Utility.GetProcessName(decodedEvt.ProcessID);

            //Parsing UserData
            var pUserData = (byte*)pEventRecord->UserData;
            var pUserDataEnd = pUserData + pEventRecord->UserDataLength;

            // With fewer than 2 bytes of user data, only the header fields are set.
            if (pUserDataEnd - pUserData < 2)
            {
                return decodedEvt;
            }
            decodedEvt.SessionID = *(short*)pUserData;
            pUserData += 2;

            decodedEvt.ModName = ReadUnicodeString(ref pUserData, pUserDataEnd);

            // The class and level need 8 bytes together; with fewer, the event keeps only the
            // session id and module name.
            if (pUserDataEnd - pUserData < 8)
            {
                return decodedEvt;
            }
            decodedEvt.TraceClass = GetTraceClassName(*(int*)pUserData);
            pUserData += 4;

            decodedEvt.TraceLevel = *(int*)pUserData;
            pUserData += 4;

            decodedEvt.Message = ReadUnicodeString(ref pUserData, pUserDataEnd);

            // The remaining bytes are halved into a char count; an odd last byte is dropped.
            int metadataChars = (int)((pUserDataEnd - pUserData) / 2);
            if (metadataChars > 0)
            {
                // Leading and trailing '\0' delimit the metadata within its own buffer
                var metadata = new char[metadataChars + 2];
                // A new char array is zero-filled, so index 0 and the last index stay '\0'. The
                // parser looks one char behind a quote, which can reach index 0, and it stops at
                // the trailing NUL.
                new ReadOnlySpan<char>(pUserData, metadataChars).CopyTo(metadata.AsSpan(1));

                // The array is pinned because the parser writes NUL terminators into this buffer
                // in place through raw pointers.
                fixed (char* pMetadata = &metadata[1])
                {
                    var metadataParser = new CommentMetadataParser();
                    // The byte length counts the metadata chars plus the trailing terminator, as
                    // Parse expects.
                    metadataParser.Parse(pMetadata, (metadataChars + 1) * 2);

                    //Parse the metadata comment
                    decodedEvt.FunctionName = metadataParser.Method;
                    decodedEvt.SourceFile = metadataParser.File;
                    // A missing Line leaves null, which Convert.ToInt32 turns into 0; non-numeric
                    // text throws FormatException out of this method.
                    decodedEvt.LineNumber = Convert.ToInt32(metadataParser.Line);
                    decodedEvt.Comment = metadataParser.Comment;
                }
            }
            else
            {
                // Without metadata, the message may end in "[ file(line): function ]"
                var match = s_pvsCdfNet.Match(decodedEvt.Message);
                if (match.Success)
                {
                    decodedEvt.Message = match.Groups["message"].Value.TrimEnd();
                    decodedEvt.SourceFile = match.Groups["sourcefile"].Value;
                    decodedEvt.LineNumber = Convert.ToInt32(match.Groups["linenumber"].Value);
                    decodedEvt.FunctionName = match.Groups["functionname"].Value.TrimEnd();
                }
            }

            return decodedEvt;
        }

        /// <summary>
        /// Reads UTF-16 chars up to a NUL or the end bound and moves pData past the terminator. For
        /// example, the bytes for "AB\0" return "AB" and advance 6 bytes. Without a terminator, it
        /// returns everything that is left and sets pData to pEnd.
        /// </summary>
        private static unsafe string ReadUnicodeString(ref byte* pData, byte* pEnd)
        {
            var pChars = (char*)pData;
            int maxChars = (int)((pEnd - pData) / 2);
            int length = 0;
            while (length < maxChars && pChars[length] != '\0')
            {
                length++;
            }

            // The +1 skips the UNICODE \0 terminator character (wchar_t)
            pData = length < maxChars ? pData + (length + 1) * 2 : pEnd;
            return new string(pChars, 0, length);
        }
    }
}

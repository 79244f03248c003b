/*
 * Tests the CDF.NET parser on records built in managed memory, the metadata parser on a raw UTF-16
 * buffer, and the Utility naming helpers. Parse pins the payload, so the record's UserData pointer
 * stays valid while the parser reads it.
 */
using System;
using System.Diagnostics;
using ETWTraceProcessor;
using ETWTraceProcessor.Models;
using ETWTraceProcessor.Parser;
using Xunit;

namespace Tests
{
    public class ParserTests
    {
        private static unsafe DecodedEvent Parse(byte[] userData)
        {
            fixed (byte* data = userData)
            {
                var record = new EtwNativeMethods.EVENT_RECORD { UserData = (IntPtr)data, UserDataLength = (ushort)userData.Length };
                // These header values are the ones the assertions expect back: pid 42, thread 7,
                // CPU 3.
                record.EventHeader.ProcessId = 42;
                record.EventHeader.ThreadId = 7;
                record.EventHeader.TimeStamp = CdfData.TimeStamp;
                record.BufferContext.ProcessorNumber = 3;
                return CDFDotNetParser.ParseCdfNetEvent(&record);
            }
        }

        [Fact]
        public unsafe void MetadataParserTakesOutMethodFileAndLineAndKeepsTheRestAsComment()
        {
            const string metadata = "\u2739Method=Store::Save \u2739File=\"c:\\src\\my store.cpp\" \u2739Line=42 Items=3, Note=\"say \\\"hi\\\", twice\"";
            // There is a NUL on each side of the metadata, and the pointer starts after the
            // leading one. The length is passed in bytes and includes the trailing NUL: (length +
            // 1) * 2.
            var buffer = ("\0" + metadata + "\0").ToCharArray();
            var parser = new CommentMetadataParser();
            fixed (char* pMetadata = &buffer[1])
            {
                parser.Parse(pMetadata, (metadata.Length + 1) * 2);
            }

            Assert.Equal(("Store::Save", "c:\\src\\my store.cpp", "42"), (parser.Method, parser.File, parser.Line));
            // Quoted values keep their escaped quotes and commas, so the unrecognized rest
            // survives intact as the comment.
            Assert.Equal("Items=3, Note=\"say \\\"hi\\\", twice\"", parser.Comment);
        }

        [Fact]
        public void ParsesHeaderAndUserDataAndTheBracketFormAndStopsAtShortData()
        {
            var decoded = Parse(CdfData.UserData("Disk full [ c:\\src\\store.cpp(120): Store::Write ]", traceClass: 64));
            Assert.Equal((42, 7, 3, "12/13/2026 12:00:00.000"), (decoded.ProcessID, decoded.ThreadID, decoded.CPU, decoded.Time));
            Assert.Equal((1, "store.dll", "WARN", 4), (decoded.SessionID, decoded.ModName, decoded.TraceClass, decoded.TraceLevel));
            Assert.Equal(("Disk full", "c:\\src\\store.cpp", 120, "Store::Write"),
                (decoded.Message, decoded.SourceFile, decoded.LineNumber, decoded.FunctionName));

            // Without brackets, the whole text is the message.
            Assert.Equal("no location", Parse(CdfData.UserData("no location")).Message);

            // 24 bytes cover the 2-byte session value, the 20-byte module name and half of the
            // class field. Decoding therefore stops after the module name, and the later fields
            // keep their defaults.
            var shortData = Parse(CdfData.UserData("")[..24]);
            Assert.Equal(("store.dll", null, 0, null), (shortData.ModName, shortData.TraceClass, shortData.TraceLevel, shortData.Message));
        }

        [Fact]
        public void NamesTraceClassesGuidsAndProcesses()
        {
            // Known classes map to names; unknown ones fall back to their number as text.
            Assert.Equal(("WARN", "3"), (CDFDotNetParser.GetTraceClassName(64), CDFDotNetParser.GetTraceClassName(3)));
            Assert.Equal(("WARN", "9"), (Utility.GetAOTTraceClassName("3"), Utility.GetAOTTraceClassName("9")));
            // ParseGuid accepts the comma-separated form.
            Assert.Equal(new Guid("11111111-2222-3333-4444-555555555555"), Utility.ParseGuid("11111111,2222,3333,4444,555555555555"));
            Assert.Equal(Process.GetCurrentProcess().ProcessName, Utility.GetProcessName(Environment.ProcessId));
            // A pid with no matching process gives null rather than an exception.
            Assert.Null(Utility.GetProcessName(int.MaxValue));
        }
    }
}

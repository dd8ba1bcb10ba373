/*
 * Copies a PDF to a new file byte by byte, replacing the text of XMP title, creator, producer,
 * keywords, creator tool and description fields with new values. At each '<', up to 1000 bytes are
 * looked ahead and compared with known tag prefixes. On a match, the prefix and the new value are
 * written and the old value is dropped. The net change in length is counted and evened out after
 * the closing xmpmeta tag, by writing spaces or dropping as many following bytes, so later content
 * keeps its byte offsets.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Velsara.PdfWriter
{
    [ProgId("Velsara.PdfWriter.Xmp")]
    [Guid("378565C8-90AD-458C-9559-B017DC29ED89")]
    [ComVisible(true)]
    public class Xmp
    {
        /// <summary>
        /// All new values are written as UTF-8. newProducer fills both the element form and the
        /// attribute form of the producer.
        /// </summary>
        public void Patch(string srcFilePath, string destFilePath, string newTitle, string newAuthor, string newKeywords, string newCreatorTool, string newSubject, string newProducer)
        {
            using BinaryReader reader = new BinaryReader(File.Open(srcFilePath, FileMode.Open, FileAccess.Read));
            using BinaryWriter writer = new BinaryWriter(File.Create(destFilePath));
            byte[] buf = new byte[1];
            byte[] b = new byte[1000];
            // Controls the copy: 0 copies the current byte, a negative value drops bytes until
            // limitingTag, and a positive value counts the bytes still to drop.
            long skip = 0;
            // Tracks bytes written minus bytes dropped. For example, replacing a 6-byte title with
            // a 9-byte one leaves it at 3.
            int lengthDiff = 0;

            char limitingTag = '<';
            while (reader.Read(buf, 0, 1) != 0)
            {
                // While skip is negative, original value bytes are dropped until the next
                // limitingTag. That is '<' for element values and '\'' for the Producer
                // attribute.
                if (skip < 0 && buf[0] == limitingTag)
                    skip = 0;

                if (buf[0] == '<')
                {
                    // Any '<' ends a drop in progress, so an old value never runs past the next
                    // tag.
                    skip = 0;
                    // Steps back so the lookahead starts at this '<'. Near the end of the file, r
                    // can be under 1000.
                    reader.BaseStream.Seek(-1, SeekOrigin.Current);
                    int r = reader.Read(b, 0, b.Length);

                    string dcTitle = "<dc:title><rdf:Alt><rdf:li xml:lang='x-default'>";
                    string dcCreator = "<dc:creator><rdf:Seq><rdf:li>";
                    string pdfProducer = "<pdf:Producer>";
                    string pdfProducer2 = @"<rdf:Description rdf:about='' xmlns:pdf='http://ns.adobe.com/pdf/1.3/' pdf:Producer='";
                    string pdfKeywords = "<pdf:Keywords>";
                    string xmpCreatorTool = "<xmp:CreatorTool>";
                    string dcDescription = "<dc:description><rdf:Seq><rdf:li>";
                    // The line feed is part of the pattern, so this tag matches only when \n
                    // follows it.
                    string termString = @"</x:xmpmeta>" + "\n";

                    UTF8Encoding utf8 = new UTF8Encoding();
                    if (CompareData(b, dcTitle))
                    {
                        writer.Write(b, 0, dcTitle.Length);
                        byte[] text = utf8.GetBytes(newTitle);
                        writer.Write(text);
                        // Rewinds to just past the matched prefix, so the old value is then read
                        // one byte at a time and dropped.
                        reader.BaseStream.Seek(-(r - dcTitle.Length), SeekOrigin.Current);
                        limitingTag = '<';
                        // The extra 1 offsets the loop-bottom decrement for this '<', which
                        // already went out with the prefix. Each dropped old byte then lowers
                        // lengthDiff by one.
                        lengthDiff += text.Length + 1;
                        skip = -1;
                    }
                    else if (CompareData(b, dcCreator))
                    {
                        writer.Write(b, 0, dcCreator.Length);
                        byte[] text = utf8.GetBytes(newAuthor);
                        writer.Write(text);
                        reader.BaseStream.Seek(-(r - dcCreator.Length), SeekOrigin.Current);
                        limitingTag = '<';
                        lengthDiff += text.Length + 1;
                        skip = -1;
                    }
                    else if (CompareData(b, pdfProducer))
                    {
                        writer.Write(b, 0, pdfProducer.Length);
                        byte[] text = utf8.GetBytes(newProducer);
                        writer.Write(text);
                        reader.BaseStream.Seek(-(r - pdfProducer.Length), SeekOrigin.Current);
                        limitingTag = '<';
                        lengthDiff += text.Length + 1;
                        skip = -1;
                    }
                    else if (CompareData(b, pdfProducer2))
                    {
                        writer.Write(b, 0, pdfProducer2.Length);
                        byte[] text = utf8.GetBytes(newProducer);
                        writer.Write(text);
                        reader.BaseStream.Seek(-(r - pdfProducer2.Length), SeekOrigin.Current);
                        // The attribute value ends at its closing quote, so the drop stops at '\''
                        // instead of the next '<'.
                        limitingTag = '\'';
                        lengthDiff += text.Length + 1;
                        skip = -1;
                    }
                    else if (CompareData(b, pdfKeywords))
                    {
                        writer.Write(b, 0, pdfKeywords.Length);
                        byte[] text = utf8.GetBytes(newKeywords);
                        writer.Write(text);
                        reader.BaseStream.Seek(-(r - pdfKeywords.Length), SeekOrigin.Current);
                        limitingTag = '<';
                        lengthDiff += text.Length + 1;
                        skip = -1;
                    }
                    else if (CompareData(b, xmpCreatorTool))
                    {
                        writer.Write(b, 0, xmpCreatorTool.Length);
                        byte[] text = utf8.GetBytes(newCreatorTool);
                        writer.Write(text);
                        reader.BaseStream.Seek(-(r - xmpCreatorTool.Length), SeekOrigin.Current);
                        limitingTag = '<';
                        lengthDiff += text.Length + 1;
                        skip = -1;
                    }
                    else if (CompareData(b, dcDescription))
                    {
                        writer.Write(b, 0, dcDescription.Length);
                        byte[] text = utf8.GetBytes(newSubject);
                        writer.Write(text);
                        reader.BaseStream.Seek(-(r - dcDescription.Length), SeekOrigin.Current);
                        limitingTag = '<';
                        lengthDiff += text.Length + 1;
                        skip = -1;
                    }
                    else
                      if (CompareData(b, termString))
                    {
                        // If the new text is shorter, one space is written per missing byte, and
                        // skip 1 drops only this '<', which was already written with the tag.
                        // Otherwise skip is lengthDiff + 1, which drops the '<' and then
                        // lengthDiff bytes after the tag. With a lengthDiff of 3, the 3 bytes
                        // after the line feed are dropped.
                        writer.Write(b, 0, termString.Length);
                        reader.BaseStream.Seek(-(r - termString.Length), SeekOrigin.Current);
                        if (lengthDiff < 0)
                        {
                            for (int i = 0; i < -lengthDiff; i++)
                                writer.Write(' ');
                            skip = 1;
                        }
                        else
                            skip = lengthDiff + 1;
                    }
                    else
                        reader.BaseStream.Seek(-r + 1, SeekOrigin.Current);
                }

                // A '<' that matched no pattern arrives here after the lookahead rewinds to just
                // past it, so it is copied like any other byte.
                if (skip == 0)
                    writer.Write(buf[0]);
                else
                {
                    lengthDiff--;
                    skip--;
                }

            }
            reader.Close();
            writer.Close();
        }

        /// <summary>
        /// Compares the first s.Length bytes of buf with the character codes of s. Every pattern is
        /// ASCII, so each char lines up with one byte.
        /// </summary>
        private bool CompareData(byte[] buf, string s)
        {
            for (int i = 0; i < s.Length; i++)
                if (buf[i] != s[i])
                    return false;
            return true;
        }
    }
}

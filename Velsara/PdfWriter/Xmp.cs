/*
 * Copies a file byte by byte while replacing the values of selected XMP metadata tags (title,
 * creator, producer, keywords, creator tool, description) with new UTF-8 strings. Patch runs a
 * small state machine: each '<' triggers a 1000-byte look-ahead that CompareData matches against
 * known tag openings. A match writes the tag and the new value and then drops the old value, while
 * diff tracks the net bytes added. At the closing xmpmeta tag the difference is paid back by
 * padding with spaces or dropping the bytes that follow, so content after it keeps its original
 * offset.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace Velsara.PdfWriter
{
    /// <summary>
    /// Exposed to COM under a fixed ProgId and class id.
    /// </summary>
    [ProgId("Velsara.PdfWriter.Xmp")]
    [Guid("378565C8-90AD-458C-9559-B017DC29ED89")]
    [ComVisible(true)]
    class Xmp
    {
        
        /// <summary>
        /// destFilePath is created or overwritten. Each new value is encoded with GetBytes, whose
        /// string overload throws ArgumentNullException, so none may be null.
        /// </summary>
        public void Patch(string srcFilePath, string destFilePath, string newTitle, string newAuthor, 
            string newKeywords, string newCreatorTool, string newSubject, string newProducer)
        {
            using BinaryReader srcReader = new BinaryReader(File.Open(srcFilePath, FileMode.Open, FileAccess.Read));
            using BinaryWriter destWriter = new BinaryWriter(File.Create(destFilePath));
            // The byte just read, which is copied to the output only while skip is zero.
            byte[] b = new byte[1]; // byte holder
            // Every tag compared below is far shorter than these 1000 bytes.
            byte[] buf = new byte[1000]; // read ahead buffer
            // Below zero while dropping an old value up to the limiting character, above zero
            // while counting down bytes to drop after the end tag, and zero while copying.
            long skip = 0;
            // Running output-minus-input length: each replacement adds the new value's byte
            // length, and each dropped byte subtracts one.
            int diff = 0;

            // Character that ends a skip: '<' for element values and an apostrophe for the
            // attribute form of the producer.
            char limitingTag = '<';
            
            while (srcReader.Read(b, 0, 1) != 0)
            {
                // A negative skip means the old value is being skipped. The limiting character ends
                // the skip, and that character is copied.
                if (skip < 0 && b[0] == limitingTag)
                {
                    skip = 0;
                }
                // Every '<' cancels any skip, and the bytes from here on are checked for a known
                // tag.
                if (b[0] == '<')
                {
                    skip = 0;
                    // Steps back onto the '<' so that buf starts with it; read is how far the
                    // look-ahead moved, and each branch seeks back by read minus the part it kept.
                    srcReader.BaseStream.Seek(-1, SeekOrigin.Current);
                    int read = srcReader.Read(buf, 0, buf.Length);
                    UTF8Encoding encoding = new UTF8Encoding();                    
                    // These tags are ASCII, so their character count equals their byte count,
                    // which the writes and seeks below rely on.
                    string sTitle = "<dc:title><rdf:Alt><rdf:li xml:lang=\'x-default\'>";
					string sCreator = "<dc:creator><rdf:Seq><rdf:li>";
                    string sProducer = "<pdf:Producer>";
                    string sProducerA = "<rdf:Description rdf:about=\'\' xmlns:pdf=\'http://ns.adobe.com/pdf/1.3/\' pdf:Producer=\'";
                    string sKeywords = "<pdf:Keywords>";
                    
                    string sCreatorTool = "<xmp:CreatorTool>";
                    string sDescription = "<dc:description><rdf:Seq><rdf:li>";
                    string sEnd = "</x:xmpmeta>\n";
                    
                    byte[] bytes = null;

                    // Writes the tag as read, then the new title, and puts the stream just past
                    // the tag so the old title is read next.
                    if (CompareData(buf, sTitle))
                    {
                        destWriter.Write(buf, 0, sTitle.Length);
                        bytes = encoding.GetBytes(newTitle);
                        destWriter.Write(bytes);
                        srcReader.BaseStream.Seek(-(read - sTitle.Length), SeekOrigin.Current);
                        limitingTag = '<';
                        // The +1 offsets the decrement applied below to the '<' itself, which was
                        // already written with the tag. Example: Report (6 bytes) replaced by Q3
                        // Report (9 bytes) adds 9 net, then the 6 dropped old bytes leave diff at
                        // +3.
                        diff += (bytes.Length + 1);
                        skip = -1;
                        
                    }
                    else if (CompareData(buf, sCreator))
                    {
                        destWriter.Write(buf, 0, sCreator.Length);
                        bytes = encoding.GetBytes(newAuthor);
                        destWriter.Write(bytes);
                        srcReader.BaseStream.Seek(-(read - sCreator.Length), SeekOrigin.Current);
                        limitingTag = '<';
                        diff += (bytes.Length + 1);
                        skip = -1;
                        
                    }
                    else if (CompareData(buf, sProducer))
                    {
                        destWriter.Write(buf, 0, sProducer.Length);
                        bytes = encoding.GetBytes(newProducer);
                        destWriter.Write(bytes);
                        srcReader.BaseStream.Seek(-(read - sProducer.Length), SeekOrigin.Current);
                        limitingTag = '<';
                        diff += (bytes.Length + 1);
                        skip = -1;
                    }
                    else if (CompareData(buf, sProducerA))
                    {
                        destWriter.Write(buf, 0, sProducerA.Length);
                        bytes = encoding.GetBytes(newProducer);
                        destWriter.Write(bytes);
                        srcReader.BaseStream.Seek(-(read - sProducerA.Length), SeekOrigin.Current);
                        // The attribute form ends its value at the closing apostrophe, which ends
                        // the skip and is then copied.
                        limitingTag = '\'';
                        diff += (bytes.Length + 1);
                        skip = -1;
                    }
                    else if (CompareData(buf, sKeywords))
                    {
						destWriter.Write(buf, 0, sKeywords.Length);
                        bytes = encoding.GetBytes(newKeywords);
                        destWriter.Write(bytes);
                        srcReader.BaseStream.Seek(-(read - sKeywords.Length), SeekOrigin.Current);
                        limitingTag = '<';
                        diff += (bytes.Length + 1);
                        skip = -1;
                    }
                    else if (CompareData(buf, sCreatorTool))
                    {
                        destWriter.Write(buf, 0, sCreatorTool.Length);
                        bytes = encoding.GetBytes(newCreatorTool);
                        destWriter.Write(bytes);
                        srcReader.BaseStream.Seek(-(read - sCreatorTool.Length), SeekOrigin.Current);
                        limitingTag = '<';
                        diff += (bytes.Length + 1);
                        skip = -1;
                    }
                    else if (CompareData(buf, sDescription))
                    {
						destWriter.Write(buf, 0, sDescription.Length);
                        bytes = encoding.GetBytes(newSubject);
                        destWriter.Write(bytes);
                        srcReader.BaseStream.Seek(-(read - sDescription.Length), SeekOrigin.Current);
                        limitingTag = '<';
                        diff += (bytes.Length + 1);
                        skip = -1;
                    }
                    else if (CompareData(buf, sEnd))
                    {
						// End of the metadata: the tag is written, the stream is placed after it,
						// and the accumulated diff is settled.
						destWriter.Write(buf, 0, sEnd.Length);
                        srcReader.BaseStream.Seek(-(read - sEnd.Length), SeekOrigin.Current);
                        // When the new values are shorter in total, one space is written per
                        // missing byte, and skip = 1 only swallows the '<' already written with
                        // the tag.
                        if (diff < 0)
                        {
                            for (int x = 0; x < -diff; x++)
                            {
                                destWriter.Write(' ');
                            }
                            skip = 1;
                        }
                        else
                        {
                            // When the new values are longer, skip drops the '<' plus the next
                            // diff bytes after the end tag, unless a '<' comes first. With diff
                            // +3, the three bytes after the tag are not copied.
                            skip = (diff + 1);
                        }                        
                    }
                    else
                    {
                        //Write Data forward
                        srcReader.BaseStream.Seek(-read + 1, SeekOrigin.Current);
                    }
                }

                //step forward data
                if (skip == 0)
                {
                    destWriter.Write(b[0]);
                }
                else
                {
                    // A dropped byte lowers diff; skip moves further below zero while an old value
                    // is dropped and down toward zero after the end tag.
                    diff--;
                    skip--;
                }
            }
            
            srcReader.Close();
            destWriter.Close();            
        }

        /// <summary>
        /// Prefix test that compares each byte of buf with the code of the matching char of s,
        /// which matches correctly only for ASCII tags.
        /// </summary>
        private bool CompareData(byte[] buf, string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (buf[i] != s[i])
                {
                    return false;
                }
            }
            return true;            
        }
    }
}

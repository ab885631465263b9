/*
 * Frames byte messages with a five-character, zero-padded ASCII decimal length header, compresses
 * them through one shared Compressor, and reverses both steps on incoming data. Outgoing paths
 * compress a body and prefix its length. Some first nest already framed messages inside, so one
 * compressed frame carries several messages. Incoming stream paths join a caller-held buffer of
 * leftover bytes with the new chunk, cut complete frames off the front and decompress each body.
 * They hand back any incomplete tail through the same ref parameter for the next call. A second
 * pair of methods packs several messages into one compressed block and splits such blocks apart
 * again.
 */
using System;
using System.Net;
using System.Text;
using System.Collections;
using System.Collections.Generic;

namespace RENBEMEX.Utilities
{
	public class Defragmentor
	{
		/// <summary>
		/// Shared by every compress and decompress path; GetUncompressedMessage locks on this
		/// object.
		/// </summary>
		private Compressor compressor;
		/// <summary>
		/// Defaults to true, and only the two-argument constructor clears it, when given type 0.
		/// FragmentClientMessage and GetUncompressedMessage honour it, while
		/// FragmentServerMessageMain, FragmentMSMQMessage and the List overload of
		/// DefragMSMQMessage compress or decompress regardless.
		/// </summary>
		private bool isCompressionEnabled = true;
        /// <summary>
        /// Read only by the four-argument DefragMessage, where 1 forces the client path.
        /// </summary>
        private byte m_DriverType ;
		public Defragmentor()
		{
			// Uses the XCEED code, with compression enabled and driver type 0.
			compressor = new Compressor(Constants.COMPRESSOR_XCEED);
		}

		/// <summary>
		/// Returns the shared Compressor, creating an XCEED one if none is set. Changing its
		/// CompressionType through this property also changes how later frames are decompressed.
		/// </summary>
		public Compressor FTCompressor
		{
			get
			{
				if(compressor == null)
				{
					compressor = new Compressor(Constants.COMPRESSOR_XCEED);
				}

				return compressor;
			}
		}
		
		public Defragmentor(short compressionType)
		{
			// Codes other than LZO and XCEED fall back to XCEED, so a valid code always reaches
			// Compressor.
			if(!(compressionType == Constants.COMPRESSOR_LZO || compressionType == Constants.COMPRESSOR_XCEED ))
			{
				compressionType = Constants.COMPRESSOR_XCEED;
			}

			if(compressor == null)
			{
				compressor = new Compressor(compressionType);
			}
		}

        public Defragmentor(short compressionType,byte driverType)
        {
        // Type 0 turns compression off, but the code is then replaced by XCEED below, so a
        // compressor still exists for the paths that ignore isCompressionEnabled.
        if(compressionType == 0)
              isCompressionEnabled = false;
        
        m_DriverType = driverType;

        if (!(compressionType == Constants.COMPRESSOR_LZO || compressionType == Constants.COMPRESSOR_XCEED))
        {
               compressionType = Constants.COMPRESSOR_XCEED;
        }

        if (compressor == null)
        {
               compressor = new Compressor(compressionType);
        }
        }
        /// <summary>
        /// Added the below methods for Server Community Extension supporting MultiPack and Single Pack
        /// </summary>
        public byte[] FragmentServerMessage(byte[] message)
        {
            byte[] tempMessage = new byte[message.Length + 5];

            int messageLength = message.Length.ToString().Length;

            string strMessageLength = "";
            // Pads with zeros to five characters: a 42-byte body has a two-digit length, so three
            // zeros give "00042".
            for (byte i = 0; i < 5 - messageLength; i++)
            {
                strMessageLength += "0";
            }
            strMessageLength += Convert.ToString(message.Length);
            // Runs after padding, so a six-digit length (100000 bytes or more) arrives unpadded
            // and is rejected before any bytes are written.
            CheckHeaderFits(strMessageLength);

            System.Text.Encoding.ASCII.GetBytes(strMessageLength, 0, strMessageLength.Length, tempMessage, 0);

            System.Buffer.BlockCopy(message, 0, tempMessage, 5, message.Length);
            
            return this.FragmentClientMessage(tempMessage);
        }

        /// <summary>
        /// Builds a ten-byte double header ahead of the compressed body: bytes 5-9 hold the
        /// compressed length, and bytes 0-4 hold the length of everything after the first header.
        /// For 30 compressed bytes the 40-byte result is "00035", then "00030", then the body.
        /// Unlike FragmentServerMessage, the inner header sits outside the compressed data, and
        /// isCompressionEnabled is not consulted.
        /// </summary>
        public byte[] FragmentServerMessageMain(byte[] message)
        {
            byte[] compressedMessage = compressor.Compress(message);
            byte[] tempMessage = new byte[compressedMessage.Length + 10];

            int messageLength = 0;
            string strMessageLength = "";

            // tempMessage.Length - 10 is the compressed length; its header goes at offset 5,
            // leaving bytes 0-4 for the outer header written last.
            messageLength = (tempMessage.Length-10).ToString().Length;
            strMessageLength = "";
            for (byte i = 0; i < 5 - messageLength; i++)
            {
                strMessageLength += "0";
            }
            strMessageLength += Convert.ToString(tempMessage.Length - 10);
            System.Text.Encoding.ASCII.GetBytes(strMessageLength, 0, strMessageLength.Length, tempMessage, 5);
            
            System.Buffer.BlockCopy(compressedMessage, 0, tempMessage, 10, compressedMessage.Length);
            
            // The outer value is always five more than the inner one, so only it goes through
            // CheckHeaderFits: if it fits in five digits, the inner one does too.
            messageLength = (tempMessage.Length - 5).ToString().Length;
            strMessageLength = "";
            for (byte i = 0; i < 5 - messageLength; i++)
            {
                strMessageLength += "0";
            }
            strMessageLength += Convert.ToString(tempMessage.Length - 5);
            CheckHeaderFits(strMessageLength);
            System.Text.Encoding.ASCII.GetBytes(strMessageLength, 0, strMessageLength.Length, tempMessage, 0);
            
            return tempMessage;
        }

		/// <summary>
		/// Compresses the message unless compression is disabled, then prefixes the zero-padded
		/// body length. This is the frame that DefragClientMessage and DefragMessageOld read back.
		/// </summary>
		public byte[] FragmentClientMessage(byte[] message)
		{
			byte[] compressedMessage = null;
            if (!isCompressionEnabled)
              compressedMessage = message;
            else
		   	compressedMessage = compressor.Compress(message);
			
			byte[] tempMessage = new byte[compressedMessage.Length + 5];

            // Counts the digits of the compressed length, which is what the header describes, not
            // the length of the input.
            int messageLength = (tempMessage.Length - 5).ToString().Length;

			string strMessageLength = "";
			for(byte i = 0; i < 5 - messageLength; i++)
			{
				strMessageLength += "0";
			}
			strMessageLength += Convert.ToString(tempMessage.Length - 5);
			CheckHeaderFits(strMessageLength);

			System.Text.Encoding.ASCII.GetBytes(strMessageLength, 0, strMessageLength.Length, tempMessage, 0);

			System.Buffer.BlockCopy(compressedMessage, 0, tempMessage, 5, compressedMessage.Length);
			return tempMessage;
		}

		/// <summary>
		/// Frames the message once, places two identical copies of that frame back to back, and
		/// passes the pair to FragmentClientMessage. A 42-byte input gives a 47-byte frame and a
		/// 94-byte doubled block. After compression this becomes one outer frame whose decompressed
		/// body holds two inner frames, the layout DefragServerMessage splits.
		/// </summary>
		public byte[] FragmentMessageTemp(byte[] message)
		{
			int messageLength = message.Length.ToString().Length;

			string strMessageLength = "";
			for(byte i = 0; i < 5 - messageLength; i++)
			{
				strMessageLength += "0";
			}
			strMessageLength += Convert.ToString(message.Length);
			CheckHeaderFits(strMessageLength);

			byte[] newMessage = new byte[message.Length + 5];

			System.Text.Encoding.ASCII.GetBytes(strMessageLength, 0, strMessageLength.Length, newMessage, 0);

			System.Buffer.BlockCopy(message, 0, newMessage, 5, message.Length);


			byte[] tempMessage = new byte[newMessage.Length * 2];
			
			Buffer.BlockCopy(newMessage, 0, tempMessage, 0, newMessage.Length);
			Buffer.BlockCopy(newMessage, 0, tempMessage, newMessage.Length, newMessage.Length);

			byte[] finalMessage = this.FragmentClientMessage(tempMessage);

            return finalMessage;
		}

        /// <summary>
        /// Reassembles frames from a stream chunk. It prepends pendingBytes, then repeatedly reads
        /// a header, stops if the full frame has not arrived, and otherwise decompresses the body
        /// and moves on to the remainder. On return pendingBytes holds the incomplete tail or null,
        /// and the caller passes it back with the next chunk. The empty-chunk check runs before the
        /// join, so an empty chunk returns null and leaves pendingBytes untouched.
        /// </summary>
        public ArrayList DefragMessageOld(byte[] message, ref byte[] pendingBytes, ref String errorString)
        {
            if (message == null || message.Length == 0)
            {
                errorString = "Message Bytes sent for defragmentaion is null !";
                return null;
            }



            byte[] tempOldPendingMessage = null;


            // Copies both arrays into a new one, pending bytes first, so a frame split across
            // chunks lines up again.
            if (pendingBytes != null && pendingBytes.Length > 0)
            {
                tempOldPendingMessage = new byte[message.Length + pendingBytes.Length];

                Buffer.BlockCopy(pendingBytes, 0, tempOldPendingMessage, 0, pendingBytes.Length);
                Buffer.BlockCopy(message, 0, tempOldPendingMessage, pendingBytes.Length, message.Length);

                pendingBytes = null;
            }
            else
            {
                tempOldPendingMessage = message;
            }

            // Fewer than five bytes cannot hold a header, so everything is kept for the next call
            // and null is returned instead of an empty list.
            if (tempOldPendingMessage.Length < 5)
            {
                pendingBytes = tempOldPendingMessage;
                return null;
            }

            ArrayList messages = new ArrayList();

            while (true)
            {

                if (tempOldPendingMessage.Length < 5)
                {
                    pendingBytes = tempOldPendingMessage;
                    break;
                }

                int oldMessageLength = this.GetMessageLength(tempOldPendingMessage);

                if (tempOldPendingMessage.Length < oldMessageLength + 5)
                {

                    pendingBytes = tempOldPendingMessage;
                    break;
                }

                pendingBytes = null;


                // Cuts out the body that follows the header; the length check above guarantees all
                // of it is present.
                byte[] oldmessage = this.GetFullStructure(tempOldPendingMessage, oldMessageLength);

                byte[] oldUncompressedMessage = this.GetUncompressedMessage(oldmessage);

                // A null decompression result ends the loop. The messages gathered so far are
                // returned, and because pendingBytes was just cleared, the rest of the buffer is
                // not kept.
                if (oldUncompressedMessage == null)
                    break;

                messages.Add(oldUncompressedMessage);

                // An exact fit means nothing is left over, so pendingBytes stays null.
                if (tempOldPendingMessage.Length == oldMessageLength + 5)
                {
                    break;
                }


                // Copies the bytes after this frame into a new array, which becomes the buffer for
                // the next pass.
                byte[] oldTempMessage = new byte[tempOldPendingMessage.Length - (oldMessageLength + 5)];

                Buffer.BlockCopy(tempOldPendingMessage, oldMessageLength + 5, oldTempMessage, 0, tempOldPendingMessage.Length - (oldMessageLength + 5));

                tempOldPendingMessage = oldTempMessage;

            } // End While true

            return messages;
        }

		/// <summary>
		/// Decompresses the whole block, then walks messages whose two-byte length field sits
		/// lengthOffset bytes into each message and counts the whole message. start points at the
		/// field, so each message begins at start - lengthOffset, and adding the length moves start
		/// to the next field. With lengthOffset 2 and a first length of 10, bytes 0-9 form the
		/// first message and start moves from 2 to 12.
		/// </summary>
		public ArrayList DefragMSMQMessage(byte[] compressedBytes , int lengthOffset)
		{
			byte[] uncompressedMessage = this.GetUncompressedMessage(compressedBytes);

			ArrayList messages = new ArrayList();

		    int start = lengthOffset;	
			
            do
            {
                // Stops unless two bytes remain for the length field; this also stops on a
                // negative lengthOffset.
                if (start < 0 || start > uncompressedMessage.Length - 2)
                {
                    break;
                }

                short msgLength = BitConverter.ToInt16(uncompressedMessage, start);
                
				// BitConverter reads in host order and NetworkToHostOrder reinterprets that value,
				// so on any host the field is read as big-endian.
				short ShortMsgLength = IPAddress.NetworkToHostOrder( msgLength );

				// A zero, negative or too-long length ends the walk, and the messages already
				// split off are returned.
				if (ShortMsgLength <= 0 || ShortMsgLength > uncompressedMessage.Length - (start - lengthOffset))
				{
					break;
				}

				byte[] msg = new byte[ (int)ShortMsgLength ];
    								

				Buffer.BlockCopy( uncompressedMessage , ( start - lengthOffset ) , msg , 0 , (int)ShortMsgLength );
				
                				
				messages.Add( msg );

                start += ShortMsgLength;
            }
            while (start < uncompressedMessage.Length);

			return messages;
		}

        /// <summary>
        /// Decompresses the whole block and splits it into messages framed with five-digit headers,
        /// the inverse of FragmentMSMQMessage. msgList is cleared first and then filled in order.
        /// The return value is empty on success; otherwise it holds an error text, including the
        /// message of any caught exception, and msgList keeps the messages split before the
        /// failure. It decompresses through the compressor directly, so isCompressionEnabled and
        /// the lock in GetUncompressedMessage do not apply.
        /// </summary>
        public String DefragMSMQMessage(byte[] messageToDefrag, ref List<byte[]> msgList)
        {            
            String lastError = String.Empty;
            if (messageToDefrag.Length == 0)
            {
                lastError = "0 length received in messageToDefrag.";
                return lastError;
            }
            try
            {                
                int writePos = 0;
                msgList.Clear();
                byte[] uncompressedMessage = compressor.UnCompress(messageToDefrag);
                while (writePos < uncompressedMessage.Length)
                {
                    // writePos moves past the header before the checks, so writePos > Length means
                    // fewer than five header bytes were left. A header that reads 0 or does not
                    // parse gives an empty message, and the loop goes on.
                    int msgLen = GetMessageLength(uncompressedMessage, writePos); writePos += 5;
                    if (msgLen < 0 || writePos > uncompressedMessage.Length || msgLen > uncompressedMessage.Length - writePos)
                    {
                        lastError = "Invalid message length in messageToDefrag.";
                        break;
                    }
                    byte[] messageBytes = new byte[msgLen];
                    Buffer.BlockCopy(uncompressedMessage, writePos, messageBytes, 0, messageBytes.Length);
                    msgList.Add(messageBytes);
                    writePos += messageBytes.Length;
                }
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
            }
            return lastError;
        }

        /// <summary>
        /// Same parse as the single-argument overload, but starting at index. It returns 0 when the
        /// first byte is outside '0'-'9', when fewer than five bytes remain, or when int.Parse
        /// rejects the text.
        /// </summary>
        private int GetMessageLength(byte[] message, int index)
        {
            if (message[index] == 0 || message[index] < 48 || message[index] > 57)
            {
                return 0;
            }

            try
            {
                return int.Parse(System.Text.Encoding.ASCII.GetString(message, index, 5));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Frames each message with a five-digit header, joins the frames in list order and
        /// compresses the result as one block. Two messages of 3 and 2 bytes give "00003", the
        /// first message, "00002" and the second message, 15 bytes in all before compression.
        /// </summary>
        public byte[] FragmentMSMQMessage(List<byte[]> messages)
        {
            byte[] packedMessage = null;

            for (int i = 0; i < messages.Count; i++)
            {
                byte[] currentMessage = messages[i];
                byte[] combinedMessage = null;
                byte[] framedMessage = new byte[currentMessage.Length + 5];

                int messageLength = currentMessage.Length.ToString().Length;
                // A body of 100000 bytes or more has six digits, which makes the pad count
                // negative, and the string constructor rejects that with an exception.
                string strMessageLength = new string('0', 5 - messageLength);
                strMessageLength += Convert.ToString(currentMessage.Length);

                System.Text.Encoding.ASCII.GetBytes(strMessageLength, 0, strMessageLength.Length, framedMessage, 0);

                System.Buffer.BlockCopy(currentMessage, 0, framedMessage, 5, currentMessage.Length);

                // Each pass copies all earlier frames into a new array with the current frame
                // appended, so packedMessage always holds the frames of messages 0 to i.
                if (i == 0)
                {
                    combinedMessage = new byte[framedMessage.Length];
                    System.Buffer.BlockCopy(framedMessage, 0, combinedMessage, 0, framedMessage.Length);
                }
                else
                {
                    combinedMessage = new byte[packedMessage.Length + framedMessage.Length];
                    System.Buffer.BlockCopy(packedMessage, 0, combinedMessage, 0, packedMessage.Length);
                    System.Buffer.BlockCopy(framedMessage, 0, combinedMessage, packedMessage.Length, framedMessage.Length);
                }

                packedMessage = combinedMessage;
            }

            byte[] compressedMessage = compressor.Compress(packedMessage);
            return compressedMessage;
        }

        /// <summary>
        /// Chooses the reader. Driver type 1, or multipack turned off, uses DefragClientMessage,
        /// which returns one message per compressed frame. Otherwise DefragServerMessage splits
        /// each decompressed frame into its nested messages.
        /// </summary>
        public ArrayList DefragMessage(byte[] bytData, ref byte[] GlobalPendingBytes, ref string errorString, bool toEnableMultiPack )
        {
            if (m_DriverType == 1)
            {
                return DefragClientMessage(bytData, ref GlobalPendingBytes, ref errorString);
            }
            else
            {
                if (!toEnableMultiPack)
                {
                    return DefragClientMessage(bytData, ref GlobalPendingBytes, ref errorString);
                }
                else
                {
                    return DefragServerMessage(bytData, ref GlobalPendingBytes, ref errorString);
                }
            }
        }

        /// <summary>
        /// Same frame loop as DefragMessageOld, but the pending bytes are joined before the empty
        /// check. An empty chunk that arrives with pending bytes therefore still has those bytes
        /// processed.
        /// </summary>
        public ArrayList DefragClientMessage(byte[] message, ref byte[] pendingBytes, ref String errorString)
        {

            byte[] tempMessage0 = null;

            if (pendingBytes != null)
            {
                tempMessage0 = new byte[pendingBytes.Length + message.Length];

                Buffer.BlockCopy(pendingBytes, 0, tempMessage0, 0, pendingBytes.Length);
                Buffer.BlockCopy(message, 0, tempMessage0, pendingBytes.Length, message.Length);

                message = tempMessage0;

                pendingBytes = null;
            }

            if (message == null || message.Length == 0)
            {
                errorString = "Message Bytes sent for defragmentaion is null !";
                return null;
            }



            byte[] tempMessage = null;


            if (pendingBytes != null && pendingBytes.Length > 0)
            {
                tempMessage = new byte[message.Length + pendingBytes.Length];

                Buffer.BlockCopy(pendingBytes, 0, tempMessage, 0, pendingBytes.Length);
                Buffer.BlockCopy(message, 0, tempMessage, pendingBytes.Length, message.Length);

                pendingBytes = null;
            }
            else
            {
                tempMessage = message;
            }

            if (tempMessage.Length < 5)
            {
                pendingBytes = tempMessage;
                return null;
            }

            ArrayList messages = new ArrayList();

            while (true)
            {

                if (tempMessage.Length < 5)
                {
                    pendingBytes = tempMessage;
                    break;
                }

                int messageLength = GetMessageLength(tempMessage);

                if (tempMessage.Length < messageLength + 5)
                {

                    pendingBytes = tempMessage;
                    break;
                }

                pendingBytes = null;


                byte[] message1 = GetFullStructure(tempMessage, messageLength);

                byte[] uncompressedMessage = GetUncompressedMessage(message1);

                // As in DefragMessageOld, a null result ends the loop and drops the unread
                // remainder, since pendingBytes has been cleared.
                if (uncompressedMessage == null)
                    break;

                messages.Add(uncompressedMessage);

                if (tempMessage.Length == messageLength + 5)
                {
                    break;
                }


                byte[] tempMessage2 = new byte[tempMessage.Length - (messageLength + 5)];

                Buffer.BlockCopy(tempMessage, messageLength + 5, tempMessage2, 0, tempMessage.Length - (messageLength + 5));

                tempMessage = tempMessage2;

            } // End While true

            return messages;
        }
        /// <summary>
        /// Reads outer frames like DefragClientMessage, but treats each decompressed body as a run
        /// of inner frames. It returns the inner bodies flattened in order, the layout that
        /// FragmentServerMessage and FragmentMessageTemp produce. An empty or null chunk returns
        /// null without touching GlobalPendingBytes, and an incomplete tail is handed back through
        /// it.
        /// </summary>
        public ArrayList DefragServerMessage(byte[] bytData, ref byte[] GlobalPendingBytes, ref string errorString)
        {

            ArrayList arrRetValue = new ArrayList();

            if (bytData == null || bytData.Length == 0)
            {
                return null;
            }

            bool canLoop = true;

            int intMessageLength = 0;
            byte[] tempMessage = null;

            arrRetValue.Clear();

            if (GlobalPendingBytes != null)
            {
                tempMessage = new byte[GlobalPendingBytes.Length + bytData.Length];

                System.Buffer.BlockCopy(GlobalPendingBytes, 0, tempMessage, 0, GlobalPendingBytes.Length);

                System.Buffer.BlockCopy(bytData, 0, tempMessage, GlobalPendingBytes.Length, bytData.Length);

                bytData = tempMessage;

                GlobalPendingBytes = null;
            }


            while (canLoop)
            {
                if (bytData.Length < 5)
                {
                    GlobalPendingBytes = bytData;
                    return arrRetValue;
                }
                intMessageLength = GetMessageLength(bytData); // Returns the length of the message to be read

                // A header that reads 0 or does not parse returns null and drops the messages
                // already collected. GlobalPendingBytes has been cleared above, so the buffered
                // bytes are dropped too.
                if (intMessageLength <= 0)
                {
                    errorString = "DefragMessage->Invalid Message Length = " + intMessageLength.ToString();

                    return null;
                }

                if (bytData.Length < intMessageLength + 5)
                {
                    GlobalPendingBytes = bytData;

                    return arrRetValue;
                }
                GlobalPendingBytes = null;



                byte[] message = GetFullStructure(bytData, intMessageLength);
                byte[] uncompressedMessage = null;
                uncompressedMessage = this.GetUncompressedMessage(message);

                if (uncompressedMessage == null)
                {
                    canLoop = false;
                    break;
                }


                // Works on a copy of the decompressed body, which the inner loop keeps replacing
                // with its unread remainder.
                byte[] compressed = new byte[uncompressedMessage.Length];
                System.Buffer.BlockCopy(uncompressedMessage, 0, compressed, 0, uncompressedMessage.Length);

                // Example: a body of "00002hi00001x" yields "hi", then "x", then stops because
                // nothing is left.
                while (true)
                {
                    // From given compressed string get the Length Value at begining
                    int YetAnotherMessagelength = 0;



                    YetAnotherMessagelength = compressed.Length < 5 ? 0 : GetMessageLength(compressed);
                    // An inner header that is missing, zero, unparsable or longer than the
                    // remaining bytes stops the split. Inner bytes not yet read are discarded, and
                    // the outer loop moves on to the next frame.
                    if (YetAnotherMessagelength <= 0 || YetAnotherMessagelength > compressed.Length - 5)                   
                    {
                        message = null;
                        compressed = null;
                        break;
                    }


                    // Read 5 chars then Message Length which could be 10,20 ... upto 99999
                    byte[] temp = new byte[YetAnotherMessagelength];
                    System.Buffer.BlockCopy(compressed, 5, temp, 0, YetAnotherMessagelength);
                    arrRetValue.Add(temp);

                    // Split out the packet Just Read from the compresedd message strign
                    byte[] tempS = new byte[compressed.Length - YetAnotherMessagelength - 5];

                    // Zero remaining bytes means the body ended exactly on a frame boundary.
                    if (tempS.Length <= 0)
                    {
                        message = null;
                        compressed = null;
                        break;
                    }

                    System.Buffer.BlockCopy(compressed, YetAnotherMessagelength + 5, tempS, 0, compressed.Length - (YetAnotherMessagelength + 5));
                    compressed = tempS;

                }// End While


                // The chunk ended exactly after this frame, so GlobalPendingBytes stays null and
                // the collected list is returned.
                if (bytData.Length == intMessageLength + 5)
                {
                    canLoop = false;
                    message = null;
                    compressed = null;
                    break;
                }

                byte[] tempMessage2 = new byte[bytData.Length - (intMessageLength + 5)];

                System.Buffer.BlockCopy(bytData, intMessageLength + 5, tempMessage2, 0, bytData.Length - (intMessageLength + 5));



                bytData = tempMessage2;




            } // End While true

            tempMessage = null;
            bytData = null;
            return arrRetValue;
        }

        // The header has five digits, so a longer body cannot be framed.
        private static void CheckHeaderFits(string strMessageLength)
        {
            // A 100000-byte body gives "100000", six characters, because the padding loop adds
            // nothing once the length has five or more digits.
            if (strMessageLength.Length > 5)
                throw new ArgumentException("Message of " + strMessageLength + " bytes exceeds the 5-digit length header", "message");
        }

        /// <summary>
        /// Reads the five-character header at the start of message as a decimal number, so results
        /// range from 0 to 99999. It returns 0 if the first byte is not an ASCII digit, fewer than
        /// five bytes exist, or int.Parse rejects the text. Callers differ on 0:
        /// DefragServerMessage and DefragMessage report it as an error, while DefragClientMessage
        /// and DefragMessageOld go on with an empty body.
        /// </summary>
        private int GetMessageLength(byte[] message)
        {
            if (message[0] == 0 || message[0] < 48 || message[0] > 57)
            {

                return 0;
            }

            try
            {
                return int.Parse(System.Text.Encoding.ASCII.GetString(message, 0, 5));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Copies the length body bytes that follow the five-byte header; callers first check that
        /// message holds at least length + 5 bytes.
        /// </summary>
        private byte[] GetFullStructure(byte[] message, int length)
        {

            byte[] retValue = new byte[length];

            System.Buffer.BlockCopy(message, 5, retValue, 0, length);

            return retValue;
        }

        /// <summary>
        /// Returns the body unchanged when compression is off. Otherwise it decompresses under a
        /// lock on the shared Compressor, so threads sharing this Defragmentor decompress through
        /// it one at a time.
        /// </summary>
        private byte[] GetUncompressedMessage(byte[] compressedMessage)
        {
            if (!isCompressionEnabled)
                return compressedMessage;
            
            byte[] tempMessage = null;

            lock (compressor)
            {
                tempMessage = compressor.UnCompress(compressedMessage);
            }
            return tempMessage;
        }

        /// <summary>
        /// Reads outer frames like DefragServerMessage, but looks at the first decompressed byte to
        /// tell nested bodies from plain ones. Empty input, a bad outer header and an incomplete
        /// tail are handled the same way as there.
        /// </summary>
        public ArrayList DefragMessage(byte[] bytData, ref byte[] GlobalPendingBytes, ref string errorString)
        {

            ArrayList arrRetValue = new ArrayList();

            if (bytData == null || bytData.Length == 0)
            {
                return null;
            }

            bool canLoop = true;

            int intMessageLength = 0;
            byte[] tempMessage = null;

            arrRetValue.Clear();

            if (GlobalPendingBytes != null)
            {
                tempMessage = new byte[GlobalPendingBytes.Length + bytData.Length];

                System.Buffer.BlockCopy(GlobalPendingBytes, 0, tempMessage, 0, GlobalPendingBytes.Length);

                System.Buffer.BlockCopy(bytData, 0, tempMessage, GlobalPendingBytes.Length, bytData.Length);

                bytData = tempMessage;

                GlobalPendingBytes = null;
            }


            while (canLoop)
            {
                if (bytData.Length < 5)
                {
                    GlobalPendingBytes = bytData;
                    return arrRetValue;
                }
                intMessageLength = GetMessageLength(bytData); // Returns the length of the message to be read

                if (intMessageLength <= 0)
                {
                    errorString = "DefragMessage->Invalid Message Length = " + intMessageLength.ToString();

                    return null;
                }

                if (bytData.Length < intMessageLength + 5)
                {
                    GlobalPendingBytes = bytData;

                    return arrRetValue;
                }
                GlobalPendingBytes = null;



                byte[] message = GetFullStructure(bytData, intMessageLength);
                byte[] uncompressedMessage = null;
                uncompressedMessage = this.GetUncompressedMessage(message);

                if (uncompressedMessage == null)
                {
                    canLoop = false;
                    break;
                }


                byte[] compressed = new byte[uncompressedMessage.Length];
                System.Buffer.BlockCopy(uncompressedMessage, 0, compressed, 0, uncompressedMessage.Length);

                // A nested body starts with a zero-padded header, so its first byte is '0' (48)
                // whenever the first inner message is under 10000 bytes. Any other first byte
                // treats the frame as a single message: the whole remaining buffer, from this
                // frame on, goes to DefragMessageOld, whose results are appended and returned.
                // DefragMessageOld keeps any incomplete tail in GlobalPendingBytes. A plain body
                // that happens to begin with '0' takes the nested split instead.
                if (compressed[0] != 48)
                {
                    arrRetValue.AddRange(DefragMessageOld(bytData, ref GlobalPendingBytes, ref errorString));
                    return arrRetValue;
                }
                else
                {

                    while (true)
                    {
                        // From given compressed string get the Length Value at begining
                        int YetAnotherMessagelength = 0;



                        YetAnotherMessagelength = compressed.Length < 5 ? 0 : GetMessageLength(compressed);
                        if (YetAnotherMessagelength <= 0 || YetAnotherMessagelength > compressed.Length - 5)
                        {

                            message = null;
                            compressed = null;


                            break;
                        }


                        // Read 5 chars then Message Length which could be 10,20 ... upto 99999
                        byte[] temp = new byte[YetAnotherMessagelength];
                        System.Buffer.BlockCopy(compressed, 5, temp, 0, YetAnotherMessagelength);
                        arrRetValue.Add(temp);

                        // Split out the packet Just Read from the compresedd message strign
                        byte[] tempS = new byte[compressed.Length - YetAnotherMessagelength - 5];

                        if (tempS.Length <= 0)
                        {
                            message = null;
                            compressed = null;
                            break;
                        }

                        System.Buffer.BlockCopy(compressed, YetAnotherMessagelength + 5, tempS, 0, compressed.Length - (YetAnotherMessagelength + 5));
                        compressed = tempS;

                    }// End While
                }


                if (bytData.Length == intMessageLength + 5)
                {
                    canLoop = false;
                    message = null;
                    compressed = null;
                    break;
                }

                byte[] tempMessage2 = new byte[bytData.Length - (intMessageLength + 5)];

                System.Buffer.BlockCopy(bytData, intMessageLength + 5, tempMessage2, 0, bytData.Length - (intMessageLength + 5));



                bytData = tempMessage2;




            } // End While true

            tempMessage = null;
            bytData = null;
            return arrRetValue;
        }
	}
}

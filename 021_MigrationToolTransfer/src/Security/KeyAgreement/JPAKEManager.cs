/*
 * Turns BouncyCastle's J-PAKE participant into a byte-level exchange. Frame serializes each
 * outgoing payload, while incoming bytes build up in received until TakeFrame can cut one whole
 * frame off. The round counter picks which payload type the next frame is parsed as, and
 * keyingMaterial carries the shared secret from round 2 into round 3 and GetSymmetricKey. Write
 * and ReadNumbers use the same number layout on both sides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Org.BouncyCastle.Crypto.Agreement.JPake;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace Evritra.Security.KeyAgreement
{
    /// <summary>
    /// Password-authenticated key agreement (J-PAKE, 3072-bit group, SHA-256) between two peers
    /// that share a password. Both run the same loop: send GetFirstPayload, then hand every read
    /// to GetNextPayload and send what it returns, until it returns null; GetSymmetricKey then
    /// gives both the same 32-byte key. Each payload travels as a 4-byte length and its body;
    /// while a payload has not fully arrived, GetNextPayload returns an empty array (nothing to
    /// send, read again). A wrong password fails the key confirmation with an exception.
    /// </summary>
    public class JPAKEManager
    {
        private readonly JPakeParticipant participant;
        private readonly MemoryStream received = new MemoryStream();
        /// <summary>
        /// Number of the next incoming payload: 1 to 3 during the agreement, and 4 once the peer's
        /// round 3 has been handled.
        /// </summary>
        private int round = 1;
        private BigInteger keyingMaterial;

        public JPAKEManager(string participantId, string password)
        {
            participant = new JPakeParticipant(participantId, password.ToCharArray(), JPakePrimeOrderGroups.NIST_3072, new Sha256Digest(), new SecureRandom());
        }

        public byte[] GetFirstPayload()
        {
            JPakeRound1Payload payload = participant.CreateRound1PayloadToSend();
            return Frame(w =>
            {
                w.Write(payload.ParticipantId);
                Write(w, payload.Gx1);
                Write(w, payload.Gx2);
                Write(w, payload.KnowledgeProofForX1);
                Write(w, payload.KnowledgeProofForX2);
            });
        }

        public byte[] GetNextPayload(byte[] buffer, int offset, int length)
        {
            // Takes at most one frame per call; any bytes past it stay in received for later
            // calls.
            received.Write(buffer, offset, length);
            byte[] body = TakeFrame();
            if (body == null)
            {
                return new byte[0];
            }
            using (var r = new BinaryReader(new MemoryStream(body), Encoding.UTF8))
            {
                // Switches on the value before the increment, so the first frame taken is parsed
                // as round 1.
                switch (round++)
                {
                    case 1:
                        // Arguments are evaluated left to right, so the reads follow the order in
                        // which GetFirstPayload wrote them: id, Gx1, Gx2, then the two proofs.
                        participant.ValidateRound1PayloadReceived(new JPakeRound1Payload(r.ReadString(), ReadNumber(r), ReadNumber(r), ReadNumbers(r), ReadNumbers(r)));
                        JPakeRound2Payload round2 = participant.CreateRound2PayloadToSend();
                        return Frame(w =>
                        {
                            w.Write(round2.ParticipantId);
                            Write(w, round2.A);
                            Write(w, round2.KnowledgeProofForX2s);
                        });
                    case 2:
                        participant.ValidateRound2PayloadReceived(new JPakeRound2Payload(r.ReadString(), ReadNumber(r), ReadNumbers(r)));
                        keyingMaterial = participant.CalculateKeyingMaterial();
                        JPakeRound3Payload round3 = participant.CreateRound3PayloadToSend(keyingMaterial);
                        return Frame(w =>
                        {
                            w.Write(round3.ParticipantId);
                            Write(w, round3.MacTag);
                        });
                    case 3:
                        participant.ValidateRound3PayloadReceived(new JPakeRound3Payload(r.ReadString(), ReadNumber(r)), keyingMaterial);
                        return null;
                    default:
                        throw new InvalidOperationException("the key agreement is already done");
                }
            }
        }

        /// <summary>
        /// SHA-256 of the keying material both sides computed.
        /// </summary>
        public byte[] GetSymmetricKey()
        {
            if (round <= 3)
            {
                throw new InvalidOperationException("the key agreement is not done");
            }
            // ToByteArrayUnsigned drops any sign byte, so both sides hash the same magnitude bytes
            // into a 32-byte key.
            return DigestUtilities.CalculateDigest("SHA-256", keyingMaterial.ToByteArrayUnsigned());
        }

        private static byte[] Frame(Action<BinaryWriter> write)
        {
            using (var body = new MemoryStream())
            {
                using (var w = new BinaryWriter(body, Encoding.UTF8, true))
                {
                    write(w);
                }
                byte[] frame = new byte[4 + body.Length];
                // BitConverter uses the machine's byte order, and TakeFrame reads it back the same
                // way. For example, a 300-byte body gives a 304-byte frame whose first bytes are
                // 2C 01 00 00 on a little-endian machine.
                BitConverter.GetBytes((int)body.Length).CopyTo(frame, 0);
                body.ToArray().CopyTo(frame, 4);
                return frame;
            }
        }

        private byte[] TakeFrame()
        {
            byte[] data = received.ToArray();
            // For example, a header saying 300 with only 200 body bytes buffered returns null, and
            // GetNextPayload then answers with an empty array.
            if (data.Length < 4 || data.Length < 4 + BitConverter.ToInt32(data, 0))
            {
                return null;
            }
            int length = BitConverter.ToInt32(data, 0);
            var body = new byte[length];
            Array.Copy(data, 4, body, 0, length);
            // Emptying the stream moves its position back to 0, so the leftover bytes are written
            // at the start, where the next length header is read.
            received.SetLength(0);
            received.Write(data, 4 + length, data.Length - 4 - length);
            return body;
        }

        private static void Write(BinaryWriter w, params BigInteger[] numbers)
        {
            // The count comes first, then each number as a length followed by ToByteArray's signed
            // big-endian bytes, which the BigInteger(byte[]) constructor in ReadNumbers reads
            // back.
            w.Write(numbers.Length);
            foreach (var number in numbers)
            {
                byte[] bytes = number.ToByteArray();
                w.Write(bytes.Length);
                w.Write(bytes);
            }
        }

        private static BigInteger[] ReadNumbers(BinaryReader r)
        {
            var numbers = new List<BigInteger>();
            for (int count = r.ReadInt32(); count > 0; count--)
            {
                numbers.Add(new BigInteger(r.ReadBytes(r.ReadInt32())));
            }
            return numbers.ToArray();
        }

        private static BigInteger ReadNumber(BinaryReader r)
        {
            // A single number is written as a one-element list through the params array, so
            // reading it means taking the first element.
            return ReadNumbers(r)[0];
        }
    }
}

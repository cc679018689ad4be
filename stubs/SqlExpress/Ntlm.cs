// Part of the SQL Server Express stand-in: the server's side of integrated sign-in. The client's
// NTLM negotiation is answered with a challenge wrapped in SPNEGO; its answer is not checked.
using System;
using System.IO;
using System.Text;

namespace SqlExpress
{
    static class Ntlm
    {
        static readonly Random random = new Random();

        public static byte[] Challenge(uint clientFlags)
        {
            byte[] name = Encoding.Unicode.GetBytes(Environment.MachineName);
            MemoryStream info = new MemoryStream();
            BinaryWriter av = new BinaryWriter(info);
            foreach (ushort id in new ushort[] { 2, 1 })   // domain and computer name
            {
                av.Write(id);
                av.Write((ushort)name.Length);
                av.Write(name);
            }
            av.Write((ushort)7);   // timestamp
            av.Write((ushort)8);
            av.Write(DateTime.UtcNow.ToFileTimeUtc());
            av.Write(0);           // end of list
            av.Flush();
            byte[] targetInfo = info.ToArray();

            byte[] challenge = new byte[8];
            random.NextBytes(challenge);

            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("NTLMSSP\0"));
            w.Write(2);
            w.Write((ushort)name.Length);
            w.Write((ushort)name.Length);
            w.Write(56);
            w.Write((clientFlags & 0xE38A8235) | 0x00800000 | 0x00020000 | 0x00000004);
            w.Write(challenge);
            w.Write(new byte[8]);
            w.Write((ushort)targetInfo.Length);
            w.Write((ushort)targetInfo.Length);
            w.Write(56 + name.Length);
            w.Write(new byte[] { 6, 1, 0xB1, 0x1D, 0, 0, 0, 15 });   // version
            w.Write(name);
            w.Write(targetInfo);
            w.Flush();
            return ms.ToArray();
        }

        static byte[] Der(byte tag, byte[] content)
        {
            MemoryStream ms = new MemoryStream();
            ms.WriteByte(tag);
            int n = content.Length;
            // Lengths of 256 and over take the two-byte long form, so content must stay under
            // 65536 bytes; DER itself allows longer lengths by using more length bytes.
            if (n >= 256)
            {
                ms.WriteByte(0x82);
                ms.WriteByte((byte)(n >> 8));
            }
            else if (n >= 128)
                ms.WriteByte(0x81);
            ms.WriteByte((byte)n);
            ms.Write(content, 0, n);
            return ms.ToArray();
        }

        static byte[] Join(params byte[][] parts)
        {
            MemoryStream ms = new MemoryStream();
            foreach (byte[] part in parts)
                ms.Write(part, 0, part.Length);
            return ms.ToArray();
        }

        // negTokenResp: accept-incomplete, mechanism NTLM, the challenge as response token
        public static byte[] NegTokenResp(byte[] token)
        {
            byte[] ntlmOid = { 0x2b, 0x06, 0x01, 0x04, 0x01, 0x82, 0x37, 0x02, 0x02, 0x0a };
            return Der(0xA1, Der(0x30, Join(
                Der(0xA0, Der(0x0A, new byte[] { 1 })),
                Der(0xA1, Der(0x06, ntlmOid)),
                Der(0xA2, Der(0x04, token)))));
        }
    }
}

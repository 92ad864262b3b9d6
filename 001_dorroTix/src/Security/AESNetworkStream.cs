using System;
using System.Collections.Generic;
using System.Linq;

namespace dorroTix.Security
{
    public class AESNetworkStream
    {
        private AES AESis;
        //AES暗号化したデータは100～1000tick必要 暗号化したデータを多めにバッファして戻り値でリードしたデータ長を返す。
        private sealed class ar
        {
            public byte[] buff = new byte[256];
            public int leng;
            public bool isCrypted;
            public int acc;
        }
        private List<ar> Eqs = new List<ar>();
        private List<ar> Dqs = new List<ar>();
        private Queue<ar> ArQu = new Queue<ar>();
        private ar ArNew()
        {
            ar q = null;
            if (ArQu.Count() > 0)
            {
                q = ArQu.Dequeue();
            }
            else
            {
                q = new ar();
            }
            q.isCrypted = false;
            q.leng = 0;
            q.acc = 0;
            return q;
        }
        private byte[] pll = new byte[256];
        public AESNetworkStream(AES.KeySize AESKeySize, byte[] AESKeyBytes, 
            AES.Mode AESChiperMode = AES.Mode.CBC, byte[] CBCInitialVector=null)
        {
            AESis = new AES(AESKeySize, AESKeyBytes, AES.Padding.None, AESChiperMode, null);
            if (CBCInitialVector != null)
            {
                AESis.CBCInitialVector = CBCInitialVector;
            }
        }
        public void ResetKey(byte[] keyBytes)
        {
            AESis.ResetKey(keyBytes);
        }
        public byte[] CBCInitialVector { get { return AESis.CBCInitialVector; } }

        public int WriteForCrypt(byte[] buff, int offset = 0, int length = 0)
        {
            if (length == 0) length = buff.Count() - offset;
            for (int sp = offset; sp < offset + length; sp = sp + 256)
            {
                if (sp + 256 <= offset + length)
                {
                    bool last_full_isnull_flag = false;
                    if (Eqs.Count() > 0)
                    {
                        last_full_isnull_flag = !Eqs.Last().isCrypted;
                    }
                    if (last_full_isnull_flag)
                    {
                        //最後のが256未満なら 満たして暗号化 256バイトキューイング
                        var s = Eqs.Last();
                        int spa = 256 - s.leng;
                        System.Buffer.BlockCopy(s.buff, 0, pll, 0, s.leng);
                        System.Buffer.BlockCopy(buff, sp, pll, s.leng, spa);
                        AESis.Crypt(pll, 0, 256, s.buff, 0);
                        s.leng = 256;
                        s.isCrypted = true;
                        int sppp = 256 - spa;
                        var n = ArNew();
                        System.Buffer.BlockCopy(buff, sp + spa, n.buff, 0, sppp);
                        n.isCrypted = false;
                        n.leng = sppp;
                        Eqs.Add(n);
                    }
                    else
                    {
                        var n = ArNew();
                        AESis.Crypt(buff, sp, 256, n.buff, 0);
                        n.isCrypted = true;
                        n.leng = 256;
                        Eqs.Add(n);
                    }
                }
                else
                {
                    int last_length = offset + length - sp;
                    bool last_not_full_flag = false;
                    if (Eqs.Count() > 0)
                    {
                        last_not_full_flag = !Eqs.Last().isCrypted;
                    }
                    if (last_not_full_flag)
                    {
                        var s = Eqs.Last();
                        if (last_length + s.leng >= 256)
                        {
                            //遡り256以上になったら、満たして暗号化 256バイトキューイング
                            int sp256 = 256 - s.leng;
                            System.Buffer.BlockCopy(s.buff, 0, pll, 0, s.leng);
                            System.Buffer.BlockCopy(buff, sp, pll, s.leng, sp256);
                            AESis.Crypt(pll, 0, 256, s.buff, 0);
                            s.leng = 256;
                            s.isCrypted = true;
                            int lce1 = last_length - sp256;
                            //余りは new
                            if (lce1 > 0)
                            {
                                var n = ArNew();
                                System.Buffer.BlockCopy(buff, sp + sp256, n.buff, 0, lce1);
                                n.isCrypted = false;
                                n.leng = lce1;
                                Eqs.Add(n);
                            }
                        }
                        else
                        {
                            System.Buffer.BlockCopy(buff, sp, s.buff, s.leng, last_length);
                            s.leng += last_length;
                        }
                    }
                    else
                    {
                        //new
                        var n = ArNew();
                        System.Buffer.BlockCopy(buff, sp, n.buff, 0, last_length);
                        n.isCrypted = false;
                        n.leng = last_length;
                        Eqs.Add(n);
                    }
                }
            }
            return length;
        }
        public int ReadCrypted(byte[] buff, int offset = 0, int desired_length = 0)
        {
            if (desired_length == 0) desired_length = buff.Count() - offset;
            int sp = offset;
            while (Eqs.Count() > 0 && (sp - offset)  < desired_length)
            {  //切れ目は暗号化TypeとL。
                var Eq = Eqs.First();
                int crypted_length = Eq.leng / 16 * 16 + ((Eq.leng % 16 == 0) ? 0 : 16);
                if (sp - offset + 1 + crypted_length > desired_length) break; // only whole blocks that fit (a crypted block is 256 bytes)
                if (Eq.isCrypted)
                {
                    buff[sp] = (byte)(Eq.leng - 1);
                    ++sp;
                    System.Buffer.BlockCopy(Eq.buff, 0, buff, sp, 256);
                    sp += Eq.leng;
                    Eqs.RemoveAt(0);
                    ArQu.Enqueue(Eq);
                }
                else
                {
                    buff[sp] = (byte)(Eq.leng - 1);
                    ++sp;
                    AESis.Crypt(Eq.buff, 0, Eq.leng, buff, sp);
                    sp += crypted_length;
                    Eqs.RemoveAt(0);
                    ArQu.Enqueue(Eq);
                    break; // 部分暗号化のばあいはこれ以上の暗号化の取り出しは エラーになるため抜ける
                }
            }
            return sp - offset;
        }

        public int WriteForDeCrypt(byte[] buff, int offset = 0, int length = 0)
        {
            if (length == 0) length  = buff.Count() - offset;
            int sp = offset;
            int sw = 0;
            if (Dqs.Count() > 0 && !Dqs.Last().isCrypted)
            {
                var Dq = Dqs.Last();
                int sp256 = (Dq.leng / 16 * 16) + ((Dq.leng % 16 == 0) ? 0 : 16);
                if (Dq.acc <= length)
                {
                    System.Buffer.BlockCopy(Dq.buff, 0, pll, 0, sp256 - Dq.acc);
                    System.Buffer.BlockCopy(buff, sp, pll, sp256 - Dq.acc, Dq.acc);
                    AESis.Decrypt(pll, 0, sp256, Dq.buff, 0);
                    Dq.isCrypted = true;
                    sp += Dq.acc;
                    Dq.acc = 0;
                    sw += Dq.leng;
                }
                else
                {
                    System.Buffer.BlockCopy(buff, sp, Dq.buff, sp256 - Dq.acc, length);
                    Dq.acc -= length;
                    sp += length;
                }
            }
            while (sp < offset + length)
            {
                int ppl = (int)buff[sp] + 1;
                ++sp;
                int sppl = ppl / 16 * 16 + ((ppl % 16 == 0) ? 0 : 16);
                if (sppl > offset + length - sp)
                {
                    int lp = offset + length - sp; //切れ目の部分暗号化バッファ作成　
                    var n = ArNew();
                    System.Buffer.BlockCopy(buff, sp, n.buff, 0, lp);
                    n.isCrypted = false;
                    n.leng = ppl;
                    n.acc = sppl - lp; //acc 要求データ長に足りない分
                    Dqs.Add(n);
                    sp += lp;
                }
                else
                {
                    var n = ArNew();
                    int codedLen = AESis.Decrypt(buff, sp, sppl, n.buff, 0);
                    n.isCrypted = true;
                    n.leng = ppl;
                    sp += codedLen;
                    Dqs.Add(n);

                    sw += ppl;
                }
            }
            return sw;
        }
        public int ReadDeCrypted(byte[] buff, int offset = 0, int desired_length = 0)
        {
            if (Dqs.Count() == 0) return 0;
            if (desired_length == 0) desired_length = buff.Count() - offset;
            int sp = offset;
            while (sp < offset + desired_length && Dqs.Count() > 0)
            {
                var Dq = Dqs.First();
                if (!Dq.isCrypted || sp + Dq.leng > offset + desired_length) break;
                System.Buffer.BlockCopy(Dq.buff, 0, buff, sp, Dq.leng);
                sp += Dq.leng;
                Dqs.RemoveAt(0);
                ArQu.Enqueue(Dq);
            }
            return sp - offset;
        }

        public int AvailableCrypted
        {
            get
            {
                int sp = 0;
                foreach (var Eq in Eqs)
                {
                    if (Eq.isCrypted)
                    {
                        ++sp;
                        sp += Eq.leng;
                    }
                    else
                    {
                        ++sp;
                        sp += Eq.leng / 16 * 16 + ((Eq.leng % 16 == 0) ? 0 : 16);
                    }
                }
                return sp;
            }
        }
        public int AvailableDeCrypted
        {
            get
            {
                int sp = 0;
                foreach (var Dq in Dqs)
                {
                    if (!Dq.isCrypted) break;
                    sp += Dq.leng;
                }
                return sp;
            }
        }
        public void ClearCrypted()
        {
            Eqs.Clear();
        }
        public void ClearDeCrypted()
        {
            Dqs.Clear();
        }
        public void Clear()
        {
            ClearCrypted();
            ClearDeCrypted();
            ArQu.Clear();
        }
        public void Dispose()
        {
            Clear();
        }
        ~AESNetworkStream()
        {
            try
            {
                Dispose();
            }
            catch
            {
            }
        }
    }
}

// Stand-in for the XModem package: only the members TalvoLia's Host calls (SerialHelper.XmodemReceive/XmodemTransmit).
// XMODEM over a SerialPort the caller has opened. Send() and Receive() block until the transfer ends: Completed is
// raised before they return on success (State DONE), Aborted on failure or cancel (State ABORTED).
// Sender: 'C' from the receiver selects CRC-16, NAK the 8-bit checksum; 128-byte SOH blocks padded with 0x1A.
// Receiver: asks with 'C', falls back to NAK (checksum); takes SOH (128) and STX (1K) blocks; trailing 0x1A padding
// is stripped from the data (so data that itself ends in 0x1A loses those bytes, as XMODEM cannot tell them apart).

using System.IO.Ports;

namespace XModem
{
    public enum States
    {
        IDLE,
        RUNNING,
        DONE,
        ABORTED
    }

    public class CompletedEventArgs : EventArgs
    {
        public CompletedEventArgs(IEnumerable<byte> data)
        {
            Data = data;
        }

        public IEnumerable<byte> Data { get; }
    }

    public class AbortedEventArgs : EventArgs
    {
    }

    public class XModemCommunicator
    {
        private const byte SOH = 0x01;
        private const byte STX = 0x02;
        private const byte EOT = 0x04;
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;
        private const byte CAN = 0x18;
        private const byte CRC_REQUEST = (byte)'C';
        private const byte PAD = 0x1A;

        private const int MaxRetries = 10;
        private const int StartTimeout = 60000;      // sender: wait for the receiver's first 'C' or NAK
        private const int HandshakeInterval = 3000;  // receiver: repeat 'C' (3 times), then NAK, at this interval
        private const int CrcRequests = 3;
        private const int BlockTimeout = 10000;      // wait for the next block or reply
        private const int ByteTimeout = 1000;        // gap allowed inside a block
        private const int Slice = 100;               // read slices, so a cancel is seen at once

        private readonly byte[] _In = new byte[4096];
        private int _InPos;
        private int _InLen;
        private volatile bool _CancelRequested;

        public SerialPort Port { get; set; }

        /// <summary>Data to send; after a successful Receive, the data received.</summary>
        public IEnumerable<byte> Data { get; set; }

        public States State { get; private set; } = States.IDLE;

        public event EventHandler<CompletedEventArgs> Completed;

        public event EventHandler<AbortedEventArgs> Aborted;

        /// <summary>Sends Data; blocks until the receiver has acknowledged the end of transfer or the transfer failed.</summary>
        public void Send()
        {
            byte[] _Data = (Data ?? Enumerable.Empty<byte>()).ToArray();
            Run(() =>
            {
                bool _Crc = WaitForStart();
                int _Blocks = (_Data.Length + 127) / 128;
                for (int i = 0; i < _Blocks; i++)
                {
                    int _Number = i + 1;
                    _Crc = SendUntilAcked(crc => BuildPacket(_Number, _Data, (_Number - 1) * 128, crc), _Crc, i == 0);
                }
                SendUntilAcked(crc => new[] { EOT }, _Crc, false);
                return _Data;
            });
        }

        /// <summary>Receives into Data; blocks until the sender has ended the transfer or the transfer failed.</summary>
        public void Receive()
        {
            Run(() =>
            {
                var _Received = new List<byte>();
                bool _Crc = true;
                bool _Started = false;
                int _Handshakes = 1;
                int _Errors = 0;
                byte _Expected = 1;
                Port.DiscardInBuffer();  // left-overs of line mode or of an earlier transfer; a sender waits for us
                Write(CRC_REQUEST);

                while (true)
                {
                    int _Byte = ReadByte(_Started ? BlockTimeout : HandshakeInterval);
                    if (_Byte == SOH || _Byte == STX)
                    {
                        byte[] _Block = ReadBlock(_Byte == SOH ? 128 : 1024, _Started ? _Crc : null, out bool _BlockCrc);
                        if (_Block != null && _Block[0] == _Expected)
                        {
                            _Received.AddRange(_Block.Skip(1));
                            _Expected++;
                            _Started = true;
                            _Crc = _BlockCrc;
                            _Errors = 0;
                            Write(ACK);
                            continue;
                        }
                        if (_Block != null && _Started && _Block[0] == (byte)(_Expected - 1))
                        {
                            Write(ACK);  // our ACK was lost and the sender repeated the block
                            continue;
                        }
                        if (_Block != null && _Started)
                        {
                            throw new InvalidDataException("Block " + _Block[0] + " received, " + _Expected + " expected.");
                        }
                    }
                    else if (_Byte == EOT)
                    {
                        Write(ACK);
                        break;
                    }
                    else if (_Byte == CAN && ReadByte(ByteTimeout) == CAN)
                    {
                        throw new OperationCanceledException("Cancelled by the sender.");
                    }
                    else if (_Byte >= 0)
                    {
                        continue;  // line noise
                    }

                    // timeout or bad block: ask again
                    if (!_Started)
                    {
                        if (++_Handshakes > MaxRetries)
                        {
                            throw new TimeoutException("The sender did not start.");
                        }
                        _Crc = _Handshakes <= CrcRequests;
                        Write(_Crc ? CRC_REQUEST : NAK);
                    }
                    else
                    {
                        if (++_Errors > MaxRetries)
                        {
                            throw new TimeoutException("Too many errors.");
                        }
                        Write(NAK);
                    }
                }

                int _Length = _Received.Count;
                while (_Length > 0 && _Received[_Length - 1] == PAD)
                {
                    _Length--;
                }
                byte[] _Result = _Received.GetRange(0, _Length).ToArray();
                Data = _Result;
                return _Result;
            });
        }

        /// <summary>Stops a running transfer (it ends ABORTED); otherwise tells the other end to cancel.</summary>
        public void CancelOperation()
        {
            if (State == States.RUNNING)
            {
                _CancelRequested = true;
                return;
            }
            SendCancel();
            if (State != States.DONE)
            {
                State = States.ABORTED;
            }
        }

        private void Run(Func<byte[]> transfer)
        {
            if (Port == null || !Port.IsOpen)
            {
                throw new InvalidOperationException("Port must be set and open.");
            }

            int _OldTimeout = Port.ReadTimeout;
            _CancelRequested = false;
            _InPos = _InLen = 0;
            State = States.RUNNING;
            byte[] _Result;
            try
            {
                Port.ReadTimeout = Slice;
                _Result = transfer();
            }
            catch (Exception _Ex) when (_Ex is TimeoutException || _Ex is IOException || _Ex is OperationCanceledException
                || _Ex is InvalidDataException || _Ex is InvalidOperationException)
            {
                SendCancel();
                State = States.ABORTED;
                Aborted?.Invoke(this, new AbortedEventArgs());
                return;
            }
            finally
            {
                if (Port.IsOpen)
                {
                    Port.ReadTimeout = _OldTimeout;
                }
            }
            State = States.DONE;
            Completed?.Invoke(this, new CompletedEventArgs(_Result));
        }

        // Waits for the receiver's 'C' (CRC-16, true) or NAK (checksum, false). Of the bytes already queued when the
        // transfer starts (line-mode replies, handshakes sent while the port was closed) the last 'C' or NAK counts
        // and a CAN is ignored.
        private bool WaitForStart()
        {
            bool? _Queued = null;
            for (int i = Port.BytesToRead; i > 0; i--)
            {
                int _Byte = ReadByte(0);
                if (_Byte == CRC_REQUEST || _Byte == NAK)
                {
                    _Queued = _Byte == CRC_REQUEST;
                }
            }
            if (_Queued.HasValue)
            {
                return _Queued.Value;
            }

            DateTime _End = DateTime.UtcNow.AddMilliseconds(StartTimeout);
            while (DateTime.UtcNow < _End)
            {
                int _Byte = ReadByte(Slice);
                if (_Byte == CAN && ReadByte(ByteTimeout) == CAN)
                {
                    throw new OperationCanceledException("Cancelled by the receiver.");
                }
                if (_Byte == CRC_REQUEST || _Byte == NAK)
                {
                    return _Byte == CRC_REQUEST;
                }
            }
            throw new TimeoutException("The receiver did not start.");
        }

        private static byte[] BuildPacket(int number, byte[] data, int offset, bool crc)
        {
            byte[] _Packet = new byte[3 + 128 + (crc ? 2 : 1)];
            _Packet[0] = SOH;
            _Packet[1] = (byte)number;
            _Packet[2] = (byte)(255 - (byte)number);
            int _Count = Math.Min(128, data.Length - offset);
            Array.Copy(data, offset, _Packet, 3, _Count);
            for (int i = 3 + _Count; i < 3 + 128; i++)
            {
                _Packet[i] = PAD;
            }
            if (crc)
            {
                ushort _Crc = Crc16(_Packet, 3, 128);
                _Packet[131] = (byte)(_Crc >> 8);
                _Packet[132] = (byte)_Crc;
            }
            else
            {
                _Packet[131] = Checksum(_Packet, 3, 128);
            }
            return _Packet;
        }

        // Sends the packet until it is ACKed; returns the mode in use. Until the first block is ACKed, a 'C' or NAK
        // reply also (re)selects CRC-16 or checksum, so a mode guessed from a stale handshake corrects itself.
        private bool SendUntilAcked(Func<bool, byte[]> packet, bool crc, bool firstBlock)
        {
            for (int _Try = 0; _Try <= MaxRetries; _Try++)
            {
                byte[] _Packet = packet(crc);
                Port.Write(_Packet, 0, _Packet.Length);
                DateTime _End = DateTime.UtcNow.AddMilliseconds(BlockTimeout);
                while (DateTime.UtcNow < _End)
                {
                    int _Reply = ReadByte(Slice);
                    if (_Reply == ACK)
                    {
                        return crc;
                    }
                    if (_Reply == NAK || (firstBlock && _Reply == CRC_REQUEST))
                    {
                        crc = firstBlock ? _Reply == CRC_REQUEST : crc;
                        break;
                    }
                    if (_Reply == CAN && ReadByte(ByteTimeout) == CAN)
                    {
                        throw new OperationCanceledException("Cancelled by the receiver.");
                    }
                }
            }
            throw new TimeoutException("No acknowledgement from the receiver.");
        }

        // Reads the rest of a block after SOH/STX: returns [number, data...] or null (after the line went quiet) if it is bad.
        // With crc null (first block) the mode is taken from the block's length: a sender may have answered an earlier
        // 'C' although NAK was asked for last.
        private byte[] ReadBlock(int size, bool? crc, out bool usedCrc)
        {
            byte[] _Raw = new byte[2 + size + 2];
            int _Length = 2 + size + (crc == true ? 2 : 1);
            usedCrc = crc == true;
            for (int i = 0; i < _Length; i++)
            {
                int _Byte = ReadByte(ByteTimeout);
                if (_Byte < 0)
                {
                    return null;
                }
                _Raw[i] = (byte)_Byte;
            }
            if (crc == null)
            {
                int _Extra = ReadByte(ByteTimeout);
                usedCrc = _Extra >= 0;
                _Raw[_Length] = (byte)Math.Max(_Extra, 0);
            }

            bool _Good = (byte)(_Raw[0] + _Raw[1]) == 0xFF;
            if (usedCrc)
            {
                _Good &= Crc16(_Raw, 2, size) == (ushort)((_Raw[2 + size] << 8) | _Raw[3 + size]);
            }
            else
            {
                _Good &= Checksum(_Raw, 2, size) == _Raw[2 + size];
            }
            if (!_Good)
            {
                while (ReadByte(ByteTimeout) >= 0)
                {
                }
                return null;
            }

            byte[] _Block = new byte[1 + size];
            _Block[0] = _Raw[0];
            Array.Copy(_Raw, 2, _Block, 1, size);
            return _Block;
        }

        // Next byte from the port, or -1 after timeoutMs without one.
        private int ReadByte(int timeoutMs)
        {
            if (_InPos < _InLen)
            {
                return _In[_InPos++];
            }

            DateTime _End = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            do
            {
                if (_CancelRequested)
                {
                    throw new OperationCanceledException("Cancelled.");
                }
                try
                {
                    _InLen = Port.Read(_In, 0, _In.Length);
                    _InPos = 0;
                    if (_InLen > 0)
                    {
                        return _In[_InPos++];
                    }
                }
                catch (TimeoutException)
                {
                }
            }
            while (DateTime.UtcNow < _End);
            return -1;
        }

        private void Write(byte value)
        {
            Port.Write(new[] { value }, 0, 1);
        }

        private void SendCancel()
        {
            try
            {
                if (Port != null && Port.IsOpen)
                {
                    Port.Write(new[] { CAN, CAN, CAN }, 0, 3);
                }
            }
            catch (Exception _Ex) when (_Ex is IOException || _Ex is InvalidOperationException || _Ex is TimeoutException)
            {
            }
        }

        private static ushort Crc16(byte[] buffer, int offset, int count)
        {
            int _Crc = 0;
            for (int i = offset; i < offset + count; i++)
            {
                _Crc ^= buffer[i] << 8;
                for (int _Bit = 0; _Bit < 8; _Bit++)
                {
                    _Crc = (_Crc & 0x8000) != 0 ? (_Crc << 1) ^ 0x1021 : _Crc << 1;
                }
            }
            return (ushort)_Crc;
        }

        private static byte Checksum(byte[] buffer, int offset, int count)
        {
            int _Sum = 0;
            for (int i = offset; i < offset + count; i++)
            {
                _Sum += buffer[i];
            }
            return (byte)_Sum;
        }
    }
}

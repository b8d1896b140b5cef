/*
 * Streams an image into a device memory range in chunks, from either a file or a byte array, and
 * reports progress after each chunk. Callers set DreamRPC, RangeInfo and, for the file path,
 * FilePath, then call a StartProgramming overload. That overload attaches the callback to
 * OnProgramStateChange only while the matching Run executes synchronously on the calling thread.
 * Each Run opens a session with RangeInfo.ProgramBegin, copies every chunk into one pinned buffer
 * and sends it with ProgramBlock as whole fragments. A finally block closes the session with
 * ProgramEnd and ProgrammingDone. Addresses and counts inside the loops are in 16-bit words, while
 * BytesProgrammed is in bytes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Serilog;
using USB.Core.Dream;
using USB.Core.Enums;

namespace USB.Core.Devices
{
    #region USBThread
    internal class USBThread
    {
        BackgroundWorker worker;
        public bool IsRunning {get;set;}
        public DreamRpc DreamRPC { get; set; }
        public RangeInfo RangeInfo { get; set; }
        public string FilePath { get; set; }
        /// <summary>
        /// Running byte count, reset at the start of each Run; each chunk adds twice its word
        /// count.
        /// </summary>
        public int BytesProgrammed = 0;
        /// <summary>
        /// Holds a 0 to 100 percentage in the file Run and a 0 to 1 fraction in the array Run,
        /// computed before the chunk is sent.
        /// </summary>
        public float ProgressState = 0.0f;
        /// <summary>
        /// Elapsed time since the run started, as the difference of two DreamRPC.GetTimeStamp
        /// values in whatever unit that call returns.
        /// </summary>
        public double TotalTime = 0.0;

        /// <summary>
        /// Raised after each chunk with the same ProgramUpdateInfo instance mutated in place, so a
        /// handler that keeps it sees later values.
        /// </summary>
        public event Action<IProgramUpdateInfo> OnProgramStateChange;

        public USBThread()
        {
            worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// Calls Run() synchronously with the callback subscribed and unsubscribes it afterwards,
        /// so the callback fires on the calling thread.
        /// </summary>
        public void StartProgramming(Action<IProgramUpdateInfo> callback)
        {
            OnProgramStateChange += callback;

            this.Run();

            OnProgramStateChange -= callback;
        }

        /// <summary>
        /// Same as the overload above, but programs from dataArray through Run(byte[]).
        /// </summary>
        public void StartProgramming(byte[] dataArray, Action<IProgramUpdateInfo> callback)
        {
            OnProgramStateChange += callback;

            this.Run(dataArray);

            OnProgramStateChange -= callback;
        }

        /// <summary>
        /// Requires RangeInfo, FilePath and DreamRPC; if any of them is null, it returns without
        /// touching the device.
        /// </summary>
        public void Run()
        {
            if (RangeInfo == null)
                return;

            if (FilePath == null)
                return;

            if (DreamRPC == null)
                return;

            BytesProgrammed = 0;

            UInt32 k = RangeInfo.RangeStart;
            // The fragment size comes from the range in words, and shifting by one gives bytes, so
            // 256 words give 512 bytes.
            UInt32 fragWordSize = (UInt32)RangeInfo.GetFragWordSize();
            UInt32 FragByteSize = fragWordSize << 1;
            UInt32 rStart = k;
            UInt32 rEnd = RangeInfo.RangeEnd;
            // Starts with as many fragments as fit in 131072 bytes: 512-byte fragments give 256
            // fragments, so rNum = 512*256/2 = 65536 words per chunk.
            UInt32 NumFragsPerMTU = 131072 / FragByteSize;
            UInt32 rNum;
            UInt32 rfNum;

            FileStream file = File.Open(FilePath, FileMode.Open);
            if (file == null)
                return;

            // File length in words, with an odd last byte not counted; the end address is then
            // capped at RangeEnd, so data past the range is ignored.
            long dataLen = file.Length >> 1;
            long rEnde = dataLen + rStart;
            if (rEnde > rEnd)
                rEnde = rEnd;

            rNum = (FragByteSize * NumFragsPerMTU) >> 1;

            // Halves the chunk until ten chunks no longer exceed the data, stopping at four
            // fragments. With 100000 words it goes 65536, 32768, 16384, 8192, and stops because
            // 81920 is not above 100000, giving 13 chunks.
            while ((10 * rNum) > dataLen && NumFragsPerMTU > 4) //Are we going to transfer 10 parts, or 10% of file size.
            {
                NumFragsPerMTU >>= 1;
                rNum = (FragByteSize * NumFragsPerMTU) >> 1;
            }

            byte[] arrayTemp = new byte[rNum << 1];
            // Pinned so the address stays fixed while native ProgramBlock reads it; the pin is
            // freed in finally.
            GCHandle arrayTempGCH = GCHandle.Alloc(arrayTemp, GCHandleType.Pinned);
            IntPtr arrayTempPtr = arrayTempGCH.AddrOfPinnedObject();
            UInt64 rEndT = (UInt64)rEnde;
            UInt32 rCnt;

            double startTimeStamp = DreamRPC.GetTimeStamp();
            TotalTime = 0;

            ProgramUpdateInfo pUpInfo = new ProgramUpdateInfo();
            try
            {
                // If the session cannot begin, the loop is skipped, but finally still ends the
                // session and reports 100.
                if (RangeInfo.ProgramBegin(rStart))
                {
                    k = rStart;
                    while (k < rEndT)
                    {
                        // The last chunk may be short: with 100000 words and rNum 8192, the final
                        // chunk is 100000 - 12*8192 = 1696 words.
                        rCnt = (UInt32)(rEndT - k);
                        if (rCnt > rNum)
                            rCnt = rNum;

                        int readSize = (int)rCnt << 1;
                        int rFlen = file.Read(arrayTemp, 0, readSize);
                        // A short read throws, and finally still closes the session and the file.
                        if (rFlen != readSize)
                        {
                            throw new Exception($"rNum {rFlen} is not equal to transferWordSize {rNum}");
                        }
                        // Zeroes the buffer past the data, so the last fragment is padded with
                        // zeros instead of bytes left over from the previous chunk.
                        Array.Clear(arrayTemp, readSize, arrayTemp.Length - readSize);

                        // Reports the share done before this chunk, so k - rStart = 8192 of 100000
                        // words gives 8.192.
                        ProgressState = 100f * (k - rStart) / (rEndT - rStart);
                        // Rounds up to whole fragments: 1696 words with 256-word fragments gives 7
                        // fragments.
                        rfNum = (rCnt + (fragWordSize - 1)) / fragWordSize;
                        // A false return stops the loop without an exception, and the finally
                        // block still runs.
                        if (!RangeInfo.ProgramBlock(arrayTempPtr, fragWordSize, rfNum))
                        {
                            Log.Information("No program block.");
                            break;
                        }

                        BytesProgrammed += ((int)rCnt << 1);
                        TotalTime = DreamRPC.GetTimeStamp() - startTimeStamp;
                        Log.Information($"Programed Block : {k} : Progress {ProgressState}% : Bytes Programmed {BytesProgrammed}");

                        pUpInfo.CurrentAddress = (int)k;
                        pUpInfo.ProgressAmount = ProgressState;
                        pUpInfo.BytesProgrammed = BytesProgrammed;

                        OnProgramStateChange?.Invoke(pUpInfo);

                        // Advances in words, matching the word address passed to ProgramBegin.
                        k += rCnt;
                    }

                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Ends the session whether the loop finished, broke or threw, then releases the
                // pin and the file and sends a final update at 100.
                RangeInfo.ProgramEnd();
                RangeInfo.ProgrammingDone();
                arrayTempGCH.Free();
                file.Close();
                pUpInfo.ProgressAmount = 100;
                OnProgramStateChange?.Invoke(pUpInfo);
            }
        }

        /// <summary>
        /// Same chunked flow as Run(), but it reads from dataArray and skips the shrinking loop, so
        /// each chunk holds up to 131072 bytes unless less data remains.
        /// </summary>
        public void Run(byte[] dataArray) {
            if(RangeInfo == null)
                return;

            if(DreamRPC == null)
                return;

            BytesProgrammed = 0;

            UInt32 k = RangeInfo.RangeStart;
            UInt32 fragWordSize = (UInt32)RangeInfo.GetFragWordSize();
            UInt32 FragByteSize = fragWordSize << 1;
            UInt32 rStart = k;
            UInt32 rEnd = RangeInfo.RangeEnd;
            UInt32 NumFragsPerMTU = 131072 / FragByteSize;
            UInt32 rNum;
            UInt32 rfNum;


            long dataLen = dataArray.Length >> 1;
            long rEnde = dataLen + rStart;
            if (rEnde > rEnd)
                rEnde = rEnd;

            rNum = (FragByteSize * NumFragsPerMTU) >> 1;

            byte[] arrayTemp = new byte[rNum << 1];
            GCHandle arrayTempGCH = GCHandle.Alloc(arrayTemp, GCHandleType.Pinned);
            IntPtr arrayTempPtr = arrayTempGCH.AddrOfPinnedObject();
            UInt64 rEndT = (UInt64)rEnde;
            UInt32 rCnt;

            double startTimeStamp = DreamRPC.GetTimeStamp();
            TotalTime = 0;

            ProgramUpdateInfo pUpInfo = new ProgramUpdateInfo();
            try
            {
                if (RangeInfo.ProgramBegin(rStart))
                {
                    k = rStart;
                    while (k < rEndT)
                    {
                        rCnt = (UInt32)(rEndT - k);
                        if (rCnt > rNum)
                            rCnt = rNum;

                        int copyNum = (int)rCnt << 1;
                        // The source offset is the word distance from rStart doubled into bytes,
                        // so k = rStart + 65536 copies from byte 131072.
                        Buffer.BlockCopy(dataArray, ((int)k - (int)rStart) << 1, arrayTemp, 0, copyNum);
                        Array.Clear(arrayTemp, copyNum, arrayTemp.Length - copyNum);

                        ProgressState = (float)(k - rStart) / (rEndT - rStart);
                        rfNum = (rCnt + (fragWordSize - 1)) / fragWordSize;
                        if (!RangeInfo.ProgramBlock(arrayTempPtr, fragWordSize, rfNum))
                        {
                            Log.Information("No program block.");
                            break;
                        }

                        BytesProgrammed += copyNum;
                        TotalTime = DreamRPC.GetTimeStamp() - startTimeStamp;
                        Log.Information($"Programed Block : {k} : Progress {ProgressState}% : Bytes Programmed {BytesProgrammed}");

                        pUpInfo.CurrentAddress = (int)k;
                        pUpInfo.ProgressAmount = ProgressState;
                        pUpInfo.BytesProgrammed = BytesProgrammed;

                        OnProgramStateChange?.Invoke(pUpInfo);

                        k += rCnt;
                    }

                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Closes the session and unpins the buffer; unlike Run(), it sends no closing
                // callback.
                RangeInfo.ProgramEnd();
                RangeInfo.ProgrammingDone();
                arrayTempGCH.Free();
            }


        }
    }
    #endregion

    #region ProgramUpdateInfo
    /// <summary>
    /// Progress snapshot passed to OnProgramStateChange; CurrentAddress is the start word address
    /// of the chunk just sent, cast to int.
    /// </summary>
    public interface IProgramUpdateInfo
    {
        public int CurrentAddress { get; set; }
        public int BytesProgrammed { get; set; }
        public float ProgressAmount { get; set; }
    }
    #endregion
}

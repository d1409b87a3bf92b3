/*
 * Holds two data types. The first is a reader that turns a RIFF WAVE stream of 16-bit PCM audio
 * into interleaved float samples. The second is the per-player trance state record shared by the
 * trance systems. That record separates the current trance, which ClearTrance wipes when it ends,
 * from the blood debt, the last-breath countdown and the fatal flag, which outlive the trance and
 * are cleared only by Reset.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems;

/// <summary>
/// Samples are interleaved by channel, so stereo holds left and right values in turn.
/// </summary>
internal sealed class PcmWave
{
    internal int Channels;
    internal int SampleRate;
    internal float[] Samples;

    internal static PcmWave Read(Stream stream)
    {
        using BinaryReader r = new(stream, System.Text.Encoding.ASCII, true);
        if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException("Missing RIFF");
        uint declared = r.ReadUInt32();
        // The declared RIFF size must cover at least the "WAVE" tag and fit in the stream after
        // the 8-byte header; it bounds the chunk walk below.
        if (declared < 4 || declared > stream.Length - 8 || new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException("Invalid WAVE length/header");
        long end = declared + 8L;
        int channels = 0, rate = 0, bits = 0, format = 0;
        byte[] data = null;
        while (stream.Position + 8 <= end)
        {
            string id = new(r.ReadChars(4));
            uint size = r.ReadUInt32();
            long chunkEnd = stream.Position + size;
            // Each chunk, plus the pad byte an odd size carries, must end inside the RIFF size,
            // and any chunk over 32 MiB is rejected.
            if (chunkEnd + (size & 1) > end || size > 32 * 1024 * 1024) throw new InvalidDataException("Invalid WAV chunk");
            if (id == "fmt ")
            {
                if (size < 16) throw new InvalidDataException("Short fmt chunk");
                // Only the first 16 fmt bytes are read, and the seek below skips any extension
                // bytes. A repeated fmt or data chunk overrides the earlier one.
                format = r.ReadUInt16(); channels = r.ReadUInt16(); rate = r.ReadInt32(); r.ReadUInt32(); r.ReadUInt16(); bits = r.ReadUInt16();
            }
            else if (id == "data") data = r.ReadBytes((int)size);
            // Other chunks are skipped by seeking, with odd sizes rounded up to even.
            stream.Position = chunkEnd + (size & 1);
        }
        // Data must hold whole frames: 6 bytes of stereo fail, because each stereo frame is 4
        // bytes.
        if (format != 1 || bits != 16 || channels is < 1 or > 2 || rate is < 8000 or > 192000 || data == null || data.Length == 0 || data.Length % (2 * channels) != 0) throw new InvalidDataException("Expected mono/stereo PCM16 WAV");
        PcmWave wave = new() { Channels = channels, SampleRate = rate, Samples = new float[data.Length / 2] };
        // Little-endian 16-bit values are scaled into [-1, 1): bytes 00 80 give -1, and bytes FF
        // 7F give about 0.99997.
        for (int i = 0; i < wave.Samples.Length; i++) wave.Samples[i] = (short)(data[i * 2] | data[i * 2 + 1] << 8) / 32768f;
        return wave;
    }
}

public sealed class PlayerTranceState
{
    public TranceType ActiveTrance;
    public string SourceFood;
    public float BloodDebtBaseMax;
    public double StartedAt;
    public double EndsAt;
    public float FoodSecondsRemaining;
    public long NetworkEndsAt;
    public float BloodDebt;
    public float BloodDebtMax;
    public float LastBreathRemaining;
    public float Potency = 1;
    public float DebtPotency = 1;
    public float Overload;
    public float OverloadMax;
    public float Momentum;
    public float Density;
    public float LastMotion;
    public float LastDamage;
    public float RuptureUntil;
    public bool Fatal;
    public DeliriumBenefit DeliriumBenefit;
    public DeliriumDrawback DeliriumDrawback;
    public DeliriumHallucination DeliriumHallucination;

    public void EndCurrentTrance(float graceSeconds)
    {
        // Grace starts only for berserk with debt owed and no countdown already running, so ending
        // twice does not restart it.
        if (ActiveTrance == TranceType.Berserksgangr && BloodDebt > 0 && LastBreathRemaining <= 0) LastBreathRemaining = graceSeconds;
        ClearTrance();
    }

    public bool AdvanceLastBreath(float dt)
    {
        // Paying off the debt cancels the countdown.
        if (BloodDebt <= 0) { LastBreathRemaining = 0; return false; }
        // With no countdown running, Fatal is returned unchanged.
        if (LastBreathRemaining <= 0) return Fatal;
        LastBreathRemaining = Math.Max(0, LastBreathRemaining - Math.Max(0, dt));
        // Reaching zero, e.g. 0.5 s left with dt 0.7, sets Fatal, which stays set until Reset.
        if (LastBreathRemaining <= 0) Fatal = true;
        return Fatal;
    }

    /// <summary>
    /// Keeps debt, debt max, debt potency, last breath and Fatal.
    /// </summary>
    public void ClearTrance()
    {
        ActiveTrance = TranceType.None;
        SourceFood = null;
        Potency = 1;
        FoodSecondsRemaining = 0;
        StartedAt = EndsAt = 0;
        NetworkEndsAt = 0;
        Overload = OverloadMax = Momentum = Density = 0;
        LastMotion = LastDamage = 0;
        DeliriumBenefit = DeliriumBenefit.None;
        DeliriumDrawback = DeliriumDrawback.None;
        DeliriumHallucination = DeliriumHallucination.None;
    }

    public void Reset()
    {
        ClearTrance();
        BloodDebt = BloodDebtMax = LastBreathRemaining = RuptureUntil = 0;
        BloodDebtBaseMax = 0;
        DebtPotency = 1;
        Fatal = false;
    }
}

using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace OdinsNudge
{
    // The knock's sound: the plug-in's own knock and horn, made in code, or a .wav file from the BepInEx
    // config folder. The clip is kept for the name it was made or loaded for.
    internal static class Sounds
    {
        private const int Rate = 44100;

        private static string _loadedFor;
        private static AudioClip _clip;

        // Reads the Sound setting at each call, so a change applies without a restart. Null means no
        // sound.
        public static AudioClip Current()
        {
            string name = Plugin.Sound.Value ?? "";
            if (name != _loadedFor)
            {
                _loadedFor = name;
                _clip = Load(name);
            }
            return _clip;
        }

        private static AudioClip Load(string name)
        {
            switch (name)
            {
                case "knock":
                    return Make("knock", 0.7f, Knock);
                case "horn":
                    return Make("horn", 1.6f, Horn);
                case "none":
                    return null;
            }
            try
            {
                return ReadWav(Path.Combine(Plugin.ConfigFolder, name));
            }
            catch (Exception e)
            {
                // A missing or broken file costs the sound, never the knock.
                Plugin.Log.LogWarning($"Can't play sound \"{name}\": {e.Message}");
                return null;
            }
        }

        private static AudioClip Make(string name, float seconds, Func<float, float> wave)
        {
            float[] data = new float[(int)(seconds * Rate)];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = wave((float)i / Rate);
            }
            AudioClip clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        // Three dull knocks on wood, 0.22 s apart: a low thud that dies fast, with a short click on top.
        private static float Knock(float t)
        {
            float k = t % 0.22f;
            if (t >= 0.66f)
            {
                return 0f;
            }
            return (float)(0.8 * Math.Exp(-k * 35) * Math.Sin(2 * Math.PI * 90 * k)
                + 0.2 * Math.Exp(-k * 250) * Math.Sin(2 * Math.PI * 420 * k));
        }

        // One low horn note (G2 with two overtones), swelling in and dying away.
        private static float Horn(float t)
        {
            float envelope = Mathf.Min(Mathf.Clamp01(t / 0.15f), Mathf.Clamp01((1.6f - t) / 0.5f));
            double phase = 2 * Math.PI * 98 * t;
            return (float)(0.45 * envelope * (Math.Sin(phase) + 0.5 * Math.Sin(2 * phase) + 0.25 * Math.Sin(3 * phase)) / 1.75);
        }

        // A RIFF WAVE file of 16-bit PCM or 32-bit float samples, any channel count and rate.
        private static AudioClip ReadWav(string path)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                reader.ReadBytes(8);
                if (Tag(reader) != "WAVE")
                {
                    throw new InvalidDataException("not a WAVE file");
                }
                int format = 0, channels = 0, rate = 0, bits = 0;
                while (true)
                {
                    string tag = Tag(reader);
                    int size = reader.ReadInt32();
                    if (tag == "fmt ")
                    {
                        format = reader.ReadUInt16();
                        channels = reader.ReadUInt16();
                        rate = reader.ReadInt32();
                        reader.ReadBytes(6);
                        bits = reader.ReadUInt16();
                        // WAVE_FORMAT_EXTENSIBLE keeps the real format in the first two bytes of its
                        // sub-format.
                        if (format == 0xFFFE && size >= 26)
                        {
                            reader.ReadBytes(8);
                            format = reader.ReadUInt16();
                            size -= 10;
                        }
                        reader.ReadBytes(size - 16 + (size & 1));
                    }
                    else if (tag == "data")
                    {
                        if (!(format == 1 && bits == 16) && !(format == 3 && bits == 32))
                        {
                            throw new InvalidDataException($"format {format} with {bits}-bit samples; only 16-bit PCM or 32-bit float");
                        }
                        float[] data = new float[size / (bits / 8) / channels * channels];
                        for (int i = 0; i < data.Length; i++)
                        {
                            data[i] = format == 1 ? reader.ReadInt16() / 32768f : reader.ReadSingle();
                        }
                        AudioClip clip = AudioClip.Create(Path.GetFileName(path), data.Length / channels, channels, rate, false);
                        clip.SetData(data, 0);
                        return clip;
                    }
                    else
                    {
                        reader.ReadBytes(size + (size & 1));
                    }
                }
            }
        }

        private static string Tag(BinaryReader reader)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes(4));
        }
    }
}

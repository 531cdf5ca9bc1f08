// Stand-in for the Unity engine (assets and media): textures as holders of bytes, sprites,
// materials, Animator (records triggers), AudioSource and VideoPlayer. Nothing is rendered or played.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal int m_Width, m_Height;
        public int width => m_Width;
        public int height => m_Height;
    }

    // Keeps the loaded bytes; the size comes from a PNG header when there is one.
    public class Texture2D : Texture
    {
        byte[] m_Data = new byte[0];

        public Texture2D(int width, int height)
        {
            m_Width = width;
            m_Height = height;
        }

        public bool LoadImage(byte[] data)
        {
            m_Data = data ?? new byte[0];
            if (m_Data.Length >= 24 && m_Data[0] == 0x89 && m_Data[1] == 'P' && m_Data[2] == 'N' && m_Data[3] == 'G')
            {
                m_Width = BigEndian(16);
                m_Height = BigEndian(20);
            }
            // Any non-empty bytes count as loaded here, and data that is not a PNG keeps the
            // constructor's size; Unity decodes PNG or JPG, takes the image's size and returns
            // false for data it cannot decode.
            return m_Data.Length > 0;
        }

        int BigEndian(int at) => (m_Data[at] << 24) | (m_Data[at + 1] << 16) | (m_Data[at + 2] << 8) | m_Data[at + 3];

        /// <summary>
        /// Hands back the loaded bytes unchanged, so a loaded JPEG comes back as JPEG; Unity
        /// encodes the texture's pixels as PNG.
        /// </summary>
        public byte[] EncodeToPNG() => (byte[])m_Data.Clone();
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, name = texture?.name ?? "" };
    }

    public class Material : Object
    {
        public Shader shader;
        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader?.name ?? "";
        }
        public Material(Material source) : this(source.shader) { name = source.name; }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, int> m_Triggers = new Dictionary<string, int>();
        public float speed { get; set; } = 1f;
        public string LastTrigger { get; private set; }

        public void SetTrigger(string name)
        {
            m_Triggers[name] = GetTriggerCount(name) + 1;
            LastTrigger = name;
        }

        public int GetTriggerCount(string name) => m_Triggers.TryGetValue(name, out var n) ? n : 0;
    }

    public class AudioSource : Behaviour
    {
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.Video
{
    // Prepared on a later frame when url names an existing file (a path or a file:// URL).
    public sealed class VideoPlayer : Behaviour
    {
        static readonly List<VideoPlayer> s_Preparing = new List<VideoPlayer>();
        readonly Dictionary<ushort, (bool on, AudioSource target)> m_Audio = new Dictionary<ushort, (bool, AudioSource)>();
        int m_PrepareFrame;
        string m_PreparedUrl;

        public string url;
        public bool isLooping;
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public Texture texture { get; private set; }

        public void Prepare()
        {
            if (isPrepared && url == m_PreparedUrl)
            {
                return;
            }
            isPrepared = false;
            m_PrepareFrame = EngineHost.s_FrameId;
            if (!s_Preparing.Contains(this))
            {
                s_Preparing.Add(this);
            }
        }

        public void Play()
        {
            Prepare();
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = isPrepared = false;
            texture = null;
            s_Preparing.Remove(this);
        }

        public void EnableAudioTrack(ushort trackIndex, bool enabled) => m_Audio[trackIndex] = (enabled, m_Audio.GetValueOrDefault(trackIndex).target);
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) => m_Audio[trackIndex] = (m_Audio.GetValueOrDefault(trackIndex).on, source);

        internal static void Tick()
        {
            foreach (var v in s_Preparing.ToArray())
            {
                var path = v.url ?? "";
                path = path.StartsWith("file://") ? Uri.UnescapeDataString(path.Substring(7)) : path;
                if (v.m_Destroyed)
                {
                    s_Preparing.Remove(v);
                }
                else if (v.m_PrepareFrame < EngineHost.s_FrameId && path.Length > 0 && File.Exists(path))
                {
                    // Every prepared video gets a 256 by 256 texture, whatever the clip's size,
                    // which Unity takes from the video.
                    v.texture = new Texture2D(256, 256) { name = Path.GetFileName(path) };
                    v.m_PreparedUrl = v.url;
                    v.isPrepared = true;
                    s_Preparing.Remove(v);
                }
            }
        }
    }
}

// Replacement of Jotunn.Utils.AssetUtils: reads an OBJ file into a Mesh and a plain PNG into a Texture2D.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        // Vertex positions ("v x y z") and faces ("f a b c ...", each index "v", "v/vt", "v//vn" or "v/vt/vn",
        // 1-based or negative from the end); polygons are fanned into triangles. Numbers use the current culture.
        public static Mesh LoadMesh(string path)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            foreach (var line in File.ReadLines(path))
            {
                var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                if (parts[0] == "v")
                    vertices.Add(new Vector3(float.Parse(parts[1]), float.Parse(parts[2]), float.Parse(parts[3])));
                else if (parts[0] == "f")
                {
                    var face = new int[parts.Length - 1];
                    for (var i = 0; i < face.Length; i++)
                    {
                        var index = int.Parse(parts[i + 1].Split('/')[0]);
                        face[i] = index < 0 ? vertices.Count + index : index - 1;
                    }
                    for (var i = 1; i + 1 < face.Length; i++) triangles.AddRange([face[0], face[i], face[i + 1]]);
                }
            }
            var mesh = new Mesh { name = Path.GetFileNameWithoutExtension(path) };
            mesh.vertices = vertices.ToArray();
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // 8-bit greyscale, grey+alpha, RGB and RGBA PNGs without interlacing; false for anything else.
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            // Unity's ImageConversion.LoadImage, which takes the same arguments, also reads JPG
            // data; such data gives false here.
            try
            {
                byte[] signature = [137, 80, 78, 71, 13, 10, 26, 10];
                if (data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(signature)) return false;
                int width = 0, height = 0, channels = 0;
                var compressed = new MemoryStream();
                for (var at = 8; at + 8 <= data.Length;)
                {
                    var length = ReadInt(data, at);
                    var type = System.Text.Encoding.ASCII.GetString(data, at + 4, 4);
                    var body = at + 8;
                    if (type == "IHDR")
                    {
                        width = ReadInt(data, body);
                        height = ReadInt(data, body + 4);
                        channels = data[body + 9] switch { 0 => 1, 4 => 2, 2 => 3, 6 => 4, _ => 0 };
                        if (data[body + 8] != 8 || channels == 0 || data[body + 12] != 0) return false;
                    }
                    else if (type == "IDAT") compressed.Write(data, body, length);
                    else if (type == "IEND") break;
                    at = body + length + 4;
                }
                if (width <= 0 || height <= 0) return false;

                var stride = width * channels;
                var raw = new byte[(stride + 1) * height];
                compressed.Position = 0;
                using (var zlib = new ZLibStream(compressed, CompressionMode.Decompress)) zlib.ReadExactly(raw);
                var pixels = new byte[stride * height];
                for (var y = 0; y < height; y++)
                {
                    var filter = raw[y * (stride + 1)];
                    for (var x = 0; x < stride; x++)
                    {
                        int a = x >= channels ? pixels[y * stride + x - channels] : 0;
                        int b = y > 0 ? pixels[(y - 1) * stride + x] : 0;
                        int c = x >= channels && y > 0 ? pixels[(y - 1) * stride + x - channels] : 0;
                        int value = raw[y * (stride + 1) + 1 + x];
                        value += filter switch
                        {
                            0 => 0,
                            1 => a,
                            2 => b,
                            3 => (a + b) / 2,
                            4 => Paeth(a, b, c),
                            _ => throw new InvalidDataException("PNG filter " + filter)
                        };
                        pixels[y * stride + x] = (byte)value;
                    }
                }

                // PNG rows run top to bottom, texture rows bottom to top.
                var colors = new Color32[width * height];
                for (var y = 0; y < height; y++)
                    for (var x = 0; x < width; x++)
                    {
                        var p = y * stride + x * channels;
                        colors[(height - 1 - y) * width + x] = channels switch
                        {
                            1 => new Color32(pixels[p], pixels[p], pixels[p], 255),
                            2 => new Color32(pixels[p], pixels[p], pixels[p], pixels[p + 1]),
                            3 => new Color32(pixels[p], pixels[p + 1], pixels[p + 2], 255),
                            _ => new Color32(pixels[p], pixels[p + 1], pixels[p + 2], pixels[p + 3])
                        };
                    }
                texture.Reinitialize(width, height);
                texture.SetPixels32(colors);
                texture.Apply();
                return true;
            }
            catch (Exception e) when (e is IOException or InvalidDataException or IndexOutOfRangeException or ArgumentException)
            {
                return false;
            }
        }

        private static int ReadInt(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}

/*
 * Drives the sprite converter end to end and checks what it produces. Each test draws PNG sprites
 * into a private temp folder and writes a PASprite.ini naming palettes, a transparent colour and
 * one sprite per line. It then runs the built exe under mono with that folder as working
 * directory, and checks the console text or the generated .c files. Draw must come before Run
 * because the converter reads the PNGs, and Entries reads only what Run left behind.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace PASpriteConverter.Tests
{
    // Each test runs the built PASpriteConverter.exe under mono in a fresh folder, as a user runs it.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The expected palette words fit 32768 plus the 5-bit red, green*32 and blue*1024. For
        /// example, Red gives 32768+31=32799, Blue gives 32768+31744=64512 and Fuchsia gives 64543.
        /// </summary>
        static readonly Color Red = Color.FromArgb(255, 0, 0);
        static readonly Color Blue = Color.FromArgb(0, 0, 255);
        static readonly Color Fuchsia = Color.FromArgb(255, 0, 255);
        /// <summary>
        /// xUnit builds a new instance per test, so every test gets its own folder, created by the
        /// constructor and removed recursively by Dispose.
        /// </summary>
        readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(Folder);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        void Draw(string name, int w, int h, Func<int, int, Color> color)
        {
            using (Bitmap Image = new Bitmap(w, h))
            {
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        Image.SetPixel(x, y, color(x, y));
                    }
                }
                Image.Save(Path.Combine(Folder, name), ImageFormat.Png);
            }
        }

        /// <summary>
        /// Each sprite line is "file mode palette-index". For example, "hero.png 256colors 1" is
        /// reported as using the second name in the palettes list, pal1.
        /// </summary>
        string Run(string palettes, string transp, params string[] sprites)
        {
            File.WriteAllText(Path.Combine(Folder, "PASprite.ini"), "#PaletteNames " + palettes + "\n#TranspColor " + transp + "\n#Sprites\n" + string.Join("\n", sprites) + "\n");
            ProcessStartInfo Info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PASpriteConverter.exe") + "\"")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process Converter = Process.Start(Info))
            {
                // Closing stdin makes any console read hit end of input, so the final "press any
                // key" prompt cannot hang the test.
                Converter.StandardInput.Close();
                // Output is read before WaitForExit so a full pipe buffer cannot block the child
                // while the test waits for it.
                string Output = Converter.StandardOutput.ReadToEnd();
                Converter.WaitForExit();
                return Output;
            }
        }

        // The numbers between the braces of a written .c file
        int[] Entries(string file, out string text)
        {
            text = File.ReadAllText(Path.Combine(Folder, file));
            // The text after the first '{' has its trailing braces, semicolons, newlines and
            // spaces trimmed. An empty or trailing entry would make int.Parse throw.
            string Body = text.Substring(text.IndexOf('{') + 1).TrimEnd('}', ';', '\n', ' ');
            return Body.Split(',').Select(n => int.Parse(n.Trim())).ToArray();
        }

        [Fact]
        public void StartAndReport()
        {
            Draw("hero.png", 16, 16, (x, y) => Red);
            string Output = Run("pal0 pal1", "Black", "hero.png 256colors 1");

            Assert.StartsWith("DS Sprite Converter, by Zorvan", Output);
            Assert.Contains("Palette Names : \npal0\npal1\n", Output);
            Assert.Contains("hero : 16x16, Palette : pal1\n", Output);
            Assert.Contains("Finished ! Press any key to exit", Output);
        }

        [Fact]
        public void ConvertSpritesInTiles()
        {
            Draw("hero.png", 16, 16, (x, y) => x < 8 ? Red : Blue);
            Run("pal0", "Black", "hero.png 256colors 0");

            int[] Pixels = Entries("hero.c", out string Text);
            Assert.Contains("const unsigned char hero_Sprite[256]", Text);
            Assert.Equal(256, Pixels.Length);
            // Entries run tile by tile, 8x8 at a time. Slots 0..63 are the red left tile with
            // index 1, and 64..127 are the blue right tile with index 2.
            Assert.Equal(new[] { 1, 1, 2, 2 }, new[] { Pixels[0], Pixels[63], Pixels[64], Pixels[127] });
        }

        [Fact]
        public void ConvertSpritesPadsSides()
        {
            Draw("coin.png", 12, 8, (x, y) => Red);
            string Output = Run("pal0", "Black", "coin.png 256colors 0");

            int[] Pixels = Entries("coin.c", out string Text);
            Assert.Contains("coin : 12x8, Palette : pal0", Output);
            Assert.Contains("coin_Sprite[128]", Text);
            // The 12-pixel width is padded to two tiles. Row 0 of tile two holds x=8..11 as red
            // (1), and x=12..15 holds 0.
            Assert.Equal(new[] { 1, 1, 0, 0 }, new[] { Pixels[64], Pixels[67], Pixels[68], Pixels[127] });
        }

        [Fact]
        public void BuildPalettesShared()
        {
            Draw("a.png", 8, 8, (x, y) => Red);
            Draw("b.png", 16, 8, (x, y) => x < 8 ? Blue : Red);
            Draw("c.png", 8, 8, (x, y) => Color.White);
            Run("pal0 pal1", "Black", "a.png 256colors 0", "b.png 16colors 0", "c.png 16bit 1");

            // Sprites on pal0 share one palette in first-seen order, so b's blue becomes 2 and its
            // red reuses 1. The 16bit sprite c still adds white to pal1.
            Assert.Equal(new[] { 32768, 32799, 64512 }, Entries("pal0.pal.c", out string Text));
            Assert.Contains("const unsigned short pal0_Pal[256]", Text);
            Assert.Equal(new[] { 32768, 65535 }, Entries("pal1.pal.c", out Text));
            int[] Pixels = Entries("b.c", out Text);
            Assert.Equal(new[] { 2, 1 }, new[] { Pixels[0], Pixels[64] });
        }

        [Theory]
        [InlineData("Fuchsia", new[] { 64543, 32799 }, 1, 0)]
        [InlineData("Pink", new[] { 32799, 64543 }, 0, 1)]
        public void TransparentColour(string transp, int[] palette, int first, int second)
        {
            Draw("gem.png", 8, 8, (x, y) => x + y == 0 ? Red : Fuchsia);
            Run("pal0", transp, "gem.png 256colors 0");

            // With Fuchsia, slot 0 holds fuchsia and those pixels get 0. With Pink, the palette
            // starts with the red first pixel.
            Assert.Equal(palette, Entries("pal0.pal.c", out string Text));
            int[] Pixels = Entries("gem.c", out Text);
            Assert.Equal(new[] { first, second }, new[] { Pixels[0], Pixels[1] });
        }

        [Fact]
        public void TooManyColours()
        {
            // Pixel 0 is fuchsia, the other 255 are distinct DS colours
            Draw("rainbow.png", 16, 16, (x, y) => x + y == 0 ? Fuchsia : Color.FromArgb((x + y * 16) % 32 * 8, (x + y * 16) / 32 * 8, 0));
            // The image has 255 opaque colours plus the transparent one, and the converter is
            // expected to report the overflow.
            string Output = Run("pal0", "Fuchsia", "rainbow.png 256colors 0");

            Assert.Contains("Error, to many colors !!!!!", Output);
        }
    }
}

/*
 * Reads PASprite.ini from the working directory, turns each listed image into a C array of palette
 * indices laid out in 8x8 tiles, and writes one C palette array for each named palette. Main
 * drives the steps in a fixed order: GetPaletteNames sets up empty palettes, the "#TranspColor"
 * entry places one color at index 0 of every palette, and each line after "#Sprites" reaches
 * GetSpriteInfos through the shared static LineTemp. Sprites add their new colors to the palette
 * they name, so WritePalettes runs last, once every palette is complete.
 */
using System;
using System.Text;
using System.IO;
using System.Drawing;

namespace PASpriteConverter
{
    class Program
    {
        /// <summary>
        /// Number of palettes read so far; SetTransColor and WritePalettes loop up to this count.
        /// </summary>
        static ushort NPalettes;
        /// <summary>
        /// Index of the next free Sprite slot; it advances once per converted sprite.
        /// </summary>
        static ushort NSprites;
        // Structures temporaires d'infos
        struct PaletteStruct
        {
            public string Name;
            /// <summary>
            /// 15-bit colors in order of first use; a color's position here is its palette index.
            /// </summary>
            public ushort[] Colors;
            /// <summary>
            /// Reverse lookup indexed by the 16-bit color value: -1 means not yet in the palette,
            /// otherwise the value is the color's index in Colors.
            /// </summary>
            public short[] OkColors;
            /// <summary>
            /// Count of used entries in Colors, which is also the index the next new color
            /// receives.
            /// </summary>
            public ushort NColors;
        }
        struct SpriteStruct
        {
            public string Name;
            /// <summary>
            /// Palette indices in 8x8 tile order, sized for the padded width and height.
            /// </summary>
            public byte[] Pixels;
            public ushort ColorMode; // 16c, 256c, direct
            /// <summary>
            /// Index into Palette, parsed from the third field of the sprite line.
            /// </summary>
            public ushort NPalette;
        }

        static PaletteStruct[] Palette;
        static SpriteStruct[] Sprite;

        static StreamReader ini;
        /// <summary>
        /// Current sprite line, set by Main before each GetSpriteInfos call.
        /// </summary>
        static string LineTemp;

        /// <summary>
        /// Packs 5-bit components with red in the low bits and blue in the high bits, and sets bit
        /// 15; for example PA_RGB(31, 0, 31) = 32768 + 31 + 31744 = 64543.
        /// </summary>
        static int PA_RGB(int r, int g, int b)
        {
            return (32768 + r + (g << 5) + (b << 10));
        }
        /// <summary>
        /// Same packing from 8-bit components by dropping their low 3 bits; (255, 128, 0) gives
        /// 32768 + 31 + (16 &lt;&lt; 5) = 33311.
        /// </summary>
        static int PA_RGB8(int r, int g, int b)
        {
            return (32768 + (r >> 3) + ((g >> 3) << 5) + ((b >> 3) << 10));
        }

        /// <summary>
        /// Skips lines until one starts with "#PaletteNames"; every later word on that line becomes
        /// a palette, in order, so its position is the id that sprite lines refer to.
        /// </summary>
        static void GetPaletteNames()
        {
            string[] Splitted;

            do
            {
                Splitted = ini.ReadLine().Split();
            } while (Splitted[0] != "#PaletteNames");

            Console.WriteLine("Palette Names : ");

            // Get all palette names
            for (uint i = 0; i < Splitted.Length - 1; i++)
            {
                // Store name
                Palette[i].Name = Splitted[i + 1];
                Palette[i].NColors = 0;
                Palette[i].Colors = new ushort[256];
                // 65536 entries cover every possible ushort color, so the lookup needs no bounds
                // check.
                Palette[i].OkColors = new short[65536];
                for(int j=0;j<65536;j++) { Palette[i].OkColors[j] = -1; }

                Console.WriteLine(Palette[i].Name);

                NPalettes++;
            }
        }

        static void GetSpriteInfos()
        {
            // Get Infos
            string[] Splitted = LineTemp.Split();
            Sprite[NSprites].Name = Splitted[0];

            if (Splitted[1] == "16colors") { Sprite[NSprites].ColorMode = 0; }
            if (Splitted[1] == "256colors") { Sprite[NSprites].ColorMode = 1; }
            if (Splitted[1] == "16bit") { Sprite[NSprites].ColorMode = 2; }

            // Get Palette id
            byte[] Temp = Encoding.UTF8.GetBytes(Splitted[2]);
            // Builds the number by hand from ASCII digits (byte minus 48), adding to the slot's
            // existing value, which is zero for a fresh array element; "12" gives 1, then 1*10+2 =
            // 12.
            for (int n = 0; n < Temp.Length; n++)
            {
                Sprite[NSprites].NPalette = (ushort)((Sprite[NSprites].NPalette * 10) + (Temp[n] - 48));
            }
            int Pal = Sprite[NSprites].NPalette;

            // Convert Sprite
            Bitmap Spritetemp = new Bitmap(Splitted[0]);
            int W, H, i, j;

            W = Spritetemp.Width;
            H = Spritetemp.Height;
            ushort Color;
            int id = 0;
            int NewArraySize;

            int TempWidth, TempHeight;
            TempWidth = W; TempHeight = H;

            // On regarde si les côtés ne sont pas un multiple de 8 (nécessaire)
            switch(TempWidth)
            {
                case 8:
                    break;

                case 16:
                    break;

                case 32:
                    break;

                case 64:
                    break;

                default:
                    if (TempWidth < 8)
                    {
                        while (TempWidth < 8)
                        {
                            TempWidth++;
                        }
                    }
                    else if (TempWidth < 16)
                    {
                        while (TempWidth < 16)
                        {
                            TempWidth++;
                        }
                    }
                    else if (TempWidth < 32)
                    {
                        while (TempWidth < 32)
                        {
                            TempWidth++;
                        }
                    }
                    else if (TempWidth < 64)
                    {
                        while (TempWidth < 64)
                        {
                            TempWidth++;
                        }
                    }
                    break;
            }

            // Same rounding for the height.
            switch (TempHeight)
            {
                case 8:
                    break;

                case 16:
                    break;

                case 32:
                    break;

                case 64:
                    break;

                default:
                    if (TempHeight < 8)
                    {
                        while (TempHeight < 8)
                        {
                            TempHeight++;
                        }
                    }
                    else if (TempHeight < 16)
                    {
                        while (TempHeight < 16)
                        {
                            TempHeight++;
                        }
                    }
                    else if (TempHeight < 32)
                    {
                        while (TempHeight < 32)
                        {
                            TempHeight++;
                        }
                    }
                    else if (TempHeight < 64)
                    {
                        while (TempHeight < 64)
                        {
                            TempHeight++;
                        }
                    }
                    break;
            }

			// Row-major image at padded size; padding cells stay 0, the index that SetTransColor
			// reserves for the transparent color.
			byte[] NewArray = new byte[TempWidth * TempHeight];
			Sprite[NSprites].Pixels = new byte[TempWidth * TempHeight];

			// Code assez "heavy" pour toutes les palettes possibles, mais bon..
            for (j = 0; j < H; j++)
            {
                for (i = 0; i < W; i++)
                {
                    // Colors that differ only in the low 3 bits of a component give the same value
                    // and share one palette entry.
                    Color = (ushort)PA_RGB8(Spritetemp.GetPixel(i, j).R, Spritetemp.GetPixel(i, j).G, Spritetemp.GetPixel(i, j).B);

                    // A known color reuses its index; a new one is appended at NColors and
                    // recorded in OkColors, so with the transparent color at 0 the first new color
                    // becomes index 1.
                    if (Palette[Pal].OkColors[Color] > -1)
                    {
                        NewArray[i + j * TempWidth] = (byte)Palette[Pal].OkColors[Color];
                    }
                    else
                    {
                        Palette[Pal].OkColors[Color] = (short)Palette[Pal].NColors;
                        Palette[Pal].Colors[Palette[Pal].NColors] = Color;
                        NewArray[i + j * TempWidth] = (byte)Palette[Pal].OkColors[Color];

                        Palette[Pal].NColors++;

                        // After 256 entries the index no longer fits in a byte, so the code prints
                        // a message and waits for a key press.
                        if (Palette[Pal].NColors >= 256)
                        {
                            Console.WriteLine("Error, to many colors !!!!!");
                            Console.ReadKey();
                        }
                    }
                }
            }

            // Mise en page du tableau pour gerer les ecrans de 8*8
            for (j = 0; j < TempHeight; j += 8)
            {
                for (i = 0; i < TempWidth; i += 8)
                {
                    for (int k = 0; k < 8; k++)
                    {
                        for (int l = 0; l < 8; l++)
                        {
                            Sprite[NSprites].Pixels[id] = NewArray[(i + l) + ((j + k) * TempWidth)];

                            id++;
                        }
                    }
                }
            }

            // On enlève l'extension
            Temp = Encoding.ASCII.GetBytes(Sprite[NSprites].Name);
            byte[] NewTemp = new byte[Temp.Length - 4];
            for (i = 0; i < Temp.Length - 4; i++)
            {
                NewTemp[i] = Temp[i];
            }
            Sprite[NSprites].Name = Encoding.UTF8.GetString(NewTemp);

            // Ecriture du code
            string Texte;
            // FileMode.Create replaces any existing file of the same name in the working
            // directory.
            FileStream File = new FileStream(Sprite[NSprites].Name + ".c", FileMode.Create);
            BinaryWriter Writer = new BinaryWriter(File);

            // Write Crypt Infos
            Writer.Write(Encoding.UTF8.GetBytes("//Sprite created using Zorvan's PASpriteConverter\n//This sprite uses " + Palette[Pal].Name + "\n\n"));

            NewArraySize = TempWidth * TempHeight;
            // One byte per pixel, in decimal; the array size is the padded width times the padded
            // height.
            Texte = "const unsigned char " + Sprite[NSprites].Name + "_Sprite[" + NewArraySize + "] __attribute__ ((aligned (4))) = {\n";
            for (uint k = 0; k < NewArraySize; k++)
            {
                // Pads each value to three characters, puts commas between values and starts a new
                // line after every 16.
                if (Sprite[NSprites].Pixels[k] < 10)
                {
                    Texte += "  ";
                }
                else if (Sprite[NSprites].Pixels[k] < 100)
                {
                    Texte += " ";
                }

                Texte += Sprite[NSprites].Pixels[k];
                if (k < NewArraySize - 1) { Texte += ","; }
                if ((k + 1) % 16 == 0) { Texte += "\n"; }
            }
            Writer.Write(Encoding.UTF8.GetBytes(Texte));

            Writer.Write(Encoding.UTF8.GetBytes("\n};\n"));
            Writer.Close();

            Console.WriteLine(Sprite[NSprites].Name + " : " + W + "x" + H + ", Palette : " + Palette[Pal].Name);

            NSprites++;
        }

        /// <summary>
        /// Writes one file per palette; the array is declared with 256 entries but lists only the
        /// NColors used values, so C sets the rest to zero.
        /// </summary>
        static void WritePalettes()
        {
            // Ecriture du code des palettes
            string Texte;
            for (uint j = 0; j < NPalettes; j++)
            {
                FileStream File = new FileStream(Palette[j].Name + ".pal.c", FileMode.Create);
                BinaryWriter Writer = new BinaryWriter(File);

                // Write Crypt Infos
                Writer.Write(Encoding.UTF8.GetBytes("//Sprite Palette, created using Zorvan's PASpriteConverter\n\n"));

                Texte = "const unsigned short " + Palette[j].Name + "_Pal[256] __attribute__ ((aligned (4))) = {\n";
                for (int k = 0; k < Palette[j].NColors; k++)
                {
                    Texte += Palette[j].Colors[k];

                    if (k < Palette[j].NColors - 1) { Texte += ", "; }
                }
                Writer.Write(Encoding.UTF8.GetBytes(Texte));

                Writer.Write(Encoding.UTF8.GetBytes("};\n"));
                Writer.Close();
            }
        }

        /// <summary>
        /// Resets every palette to a single entry, putting the given color at index 0 and marking
        /// it in OkColors so image pixels of that color also get index 0; this must run before any
        /// sprite is converted.
        /// </summary>
        static void SetTransColor(ushort color)
        {
            for(int i=0;i<NPalettes;i++)
            {
                Palette[i].OkColors[color] = 0;
                Palette[i].Colors[0] = color;
                Palette[i].NColors = 1;
            }
        }

        /// <summary>
        /// The order below matters: palette names, then transparent color, then sprites, then
        /// palette output.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("DS Sprite Converter, by Zorvan");
            Console.WriteLine(" ");

            FileStream Inifile = new FileStream("PASprite.ini", FileMode.Open);
            ini = new StreamReader(Inifile);
            // Fixed capacities: 64 palettes and 10000 sprites.
            Palette = new PaletteStruct[64];
            Sprite = new SpriteStruct[10000];

            GetPaletteNames();

            // TranspColor
            string[] Splitted;
            do
            {
                Splitted = ini.ReadLine().Split();
            } while (Splitted[0] != "#TranspColor");
            // Any other name calls nothing, so palettes start empty and the first pixel color of a
            // sprite takes index 0.
            if (Splitted[1] == "Black")
            {
                SetTransColor((ushort)PA_RGB(0, 0, 0));
            }
            else if (Splitted[1] == "White")
            {
                SetTransColor((ushort)PA_RGB(31, 31, 31));
            }
            else if (Splitted[1] == "Fuchsia")
            {
                SetTransColor((ushort)PA_RGB(31, 0, 31));
            }
            else if (Splitted[1] == "Green")
            {
                SetTransColor((ushort)PA_RGB(0, 31, 0));
            }

            do
            {
                Splitted = ini.ReadLine().Split();
            } while (Splitted[0] != "#Sprites");

            // Get all sprite names
            Console.WriteLine("\n\nSprites : ");
            // Every remaining line up to the end of the file is treated as one sprite.
            while ((LineTemp = ini.ReadLine()) != null)
            {
                GetSpriteInfos();
            }

            // Palettes are written only after all sprites, because sprite conversion keeps adding
            // colors to them.
            WritePalettes();

            Console.WriteLine("\nFinished ! Press any key to exit");
            Console.ReadKey();

        }

    }


}

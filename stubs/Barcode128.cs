// Stand-in for the iTextSharp barcode classes that the application calls: a Code 128
// encoder (start code, data, modulo-103 check character, stop), using code set C for
// runs of digits and code set B for the rest, drawn as a System.Drawing image.
using System.Collections.Generic;
using System.Drawing;

namespace iTextSharp.text.pdf
{
    public class Barcode
    {
        public const int CODE128 = 9;

        /// <summary>
        /// This stub stores CodeType, ChecksumText and GenerateChecksum but never reads them. In
        /// iTextSharp, CodeType picks the Code 128 variant, such as raw or UCC.
        /// </summary>
        public int CodeType { get; set; }
        public bool ChecksumText { get; set; }
        public bool GenerateChecksum { get; set; }
        public string Code { get; set; }
    }

    public class Barcode128 : Barcode
    {
        private const int StartB = 104, StartC = 105, CodeB = 100, CodeC = 99, Stop = 106;

        // Bar and space widths, in modules, of the symbols 0 to 106.
        private const string Patterns =
            "212222222122222221121223121322131222122213122312132212221213221312231212112232122132122231113222" +
            "123122123221223211221132221231213212223112312131311222321122321221312212322112322211212123212321" +
            "232121111323131123131321112313132113132311211313231113231311112133112331132131113123113321133121" +
            "313121211331231131213113213311213131311123311321331121312113312311332111314111221411431111111224" +
            "111422121124121421141122141221112214112412122114122411142112142211241211221114413111241112134111" +
            "111242121142121241114212124112124211411212421112421211212141214121412121111143111341131141114113" +
            "114311411113411311113141114131311141411131211412211214211232";

        public Image CreateDrawingImage(Color foreground, Color background)
        {
            List<int> symbols = Encode(Code);
            int width = 0;
            foreach (int symbol in symbols)
            {
                width += symbol == Stop ? 13 : 11;
            }
            // The height here is a quarter of the width, whereas iTextSharp's CreateDrawingImage
            // takes the height from the barcode's BarHeight.
            int height = width / 4;
            Bitmap image = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(image))
            using (Brush brush = new SolidBrush(foreground))
            {
                graphics.Clear(background);
                int x = 0;
                foreach (int symbol in symbols)
                {
                    string widths = symbol == Stop ? "2331112" : Patterns.Substring(symbol * 6, 6);
                    for (int i = 0; i < widths.Length; i++)
                    {
                        int w = widths[i] - '0';
                        if (i % 2 == 0)
                        {
                            graphics.FillRectangle(brush, x, 0, w, height);
                        }
                        x += w;
                    }
                }
            }
            return image;
        }

        private static List<int> Encode(string text)
        {
            List<int> symbols = new List<int>();
            int set = 0;
            int i = 0;
            while (i < text.Length)
            {
                int digits = 0;
                while (i + digits < text.Length && char.IsDigit(text[i + digits]))
                {
                    digits++;
                }
                if (digits >= 4 || (digits >= 2 && digits == text.Length - i && set != CodeB))
                {
                    if (digits % 2 == 1)
                    {
                        AddSymbol(symbols, ref set, CodeB, text[i] - 32);
                        i++;
                        digits--;
                    }
                    for (; digits > 0; digits -= 2, i += 2)
                    {
                        AddSymbol(symbols, ref set, CodeC, int.Parse(text.Substring(i, 2)));
                    }
                }
                else
                {
                    AddSymbol(symbols, ref set, CodeB, text[i] - 32);
                    i++;
                }
            }
            int check = symbols[0];
            for (int n = 1; n < symbols.Count; n++)
            {
                check += n * symbols[n];
            }
            symbols.Add(check % 103);
            symbols.Add(Stop);
            return symbols;
        }

        private static void AddSymbol(List<int> symbols, ref int set, int codeSet, int value)
        {
            if (set != codeSet)
            {
                symbols.Add(set == 0 ? (codeSet == CodeB ? StartB : StartC) : codeSet);
                set = codeSet;
            }
            symbols.Add(value);
        }
    }
}

using System.Collections.Generic;
using System.IO;
using System.Linq;
using FramePlot;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChemToolbox.Tests
{
    public class FrameRuleTests
    {
        public static FrameItem Frame(double minX, double minY, double maxX, double maxY)
        {
            return new FrameItem { MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY };
        }

        [Fact]
        public void AutoFindsTheSheetThatTheFrameFillsAtAPreferredScale()
        {
            FrameItem exact = Frame(0, 0, 42000, 29700);
            FrameCalculator.Apply(exact, 1.0);
            Assert.Equal("A3", exact.PaperName);
            Assert.Equal(420.0, exact.PaperWidthMm);
            Assert.Equal("1:100", exact.ScaleText);

            // 2970 cm by 8410 cm fills no sheet exactly at a preferred scale: the smallest sheet
            // that holds it at the first such scale that fits is taken, upright.
            FrameItem loose = Frame(0, 0, 2970, 8410);
            FrameCalculator.Apply(loose, 10.0);
            Assert.Equal("A1", loose.PaperName);
            Assert.Equal(594.0, loose.PaperWidthMm);
            Assert.Equal(100.0, loose.ScaleDenominator);
            Assert.Equal("29700×84100", loose.DrawingSizeText);

            // 200 m by 150 m holds on A4 at 1:1000 and on A2 at 1:500: the finer scale wins.
            FrameItem site = Frame(0, 0, 200000, 150000);
            FrameCalculator.Apply(site, 1.0);
            Assert.Equal("A2", site.PaperName);
            Assert.Equal("1:500", site.ScaleText);
        }

        [Fact]
        public void HintsFromTheTitleBlockChooseScaleAndPaper()
        {
            FrameItem scaleHint = Frame(0, 0, 8410, 5940);
            scaleHint.ScaleHint = "1：20";
            FrameCalculator.Apply(scaleHint, 1.0);
            Assert.Equal("A3", scaleHint.PaperName);
            Assert.Equal("1:20", scaleHint.ScaleText);
            Assert.Contains("标注 1：20", scaleHint.Note);

            FrameItem paperHint = Frame(0, 0, 8410, 5940);
            paperHint.PaperHint = "a1";
            FrameCalculator.Apply(paperHint, 1.0);
            Assert.Equal("A1", paperHint.PaperName);
            Assert.Equal(841.0, paperHint.PaperWidthMm);
            Assert.Equal(10.0, paperHint.ScaleDenominator);
        }

        [Fact]
        public void FixedPaperAndScaleAreKeptAndACropIsNoted()
        {
            FrameItem item = Frame(0, 0, 42000, 29700);
            item.PaperMode = "A1";
            item.ScaleMode = "1:100";
            FrameCalculator.Apply(item, 1.0);
            Assert.Equal("A1", item.PaperName);
            Assert.Equal(100.0, item.ScaleDenominator);
            Assert.DoesNotContain("比例可能裁剪", item.Note);

            item.PaperMode = "A4";
            FrameCalculator.Apply(item, 1.0);
            Assert.Equal("A4", item.PaperName);
            Assert.Equal(297.0, item.PaperWidthMm);
            Assert.EndsWith("比例可能裁剪", item.Note);

            item.PaperMode = "自动";
            item.ScaleMode = "1:50";
            FrameCalculator.Apply(item, 1.0);
            Assert.Equal("A1", item.PaperName);
        }

        [Fact]
        public void FitToPaperHasNoScaleAndTurnsTheHintedSheet()
        {
            FrameItem item = Frame(0, 0, 297, 420);
            item.ScaleMode = "适合图纸";
            item.PaperHint = "A2";
            FrameCalculator.Apply(item, 1.0);
            Assert.Equal(0.0, item.ScaleDenominator);
            Assert.Equal("适合图纸", item.ScaleText);
            Assert.Equal("A2", item.PaperName);
            Assert.Equal(420.0, item.PaperWidthMm);
            Assert.Equal(594.0, item.PaperHeightMm);
        }

        /// <summary>
        /// Six frames laid out as SortForm's pictures: two rows of three, the top row staggered
        /// but overlapping. Expected is the number each position gets, top row first.
        /// </summary>
        [Theory]
        [InlineData(0, "123456")]
        [InlineData(1, "321654")]
        [InlineData(2, "456123")]
        [InlineData(3, "654321")]
        [InlineData(4, "135246")]
        [InlineData(5, "531642")]
        [InlineData(6, "246135")]
        [InlineData(7, "642531")]
        [InlineData(8, "615243")]
        public void SortByModeFollowsTheModesPicture(int mode, string expected)
        {
            FrameItem[] positions =
            {
                Frame(0, 500, 420, 797), Frame(500, 560, 920, 857), Frame(1000, 470, 1420, 767),
                Frame(0, 0, 420, 297), Frame(500, 0, 920, 297), Frame(1000, 0, 1420, 297),
            };
            var items = new List<FrameItem> { positions[1], positions[3], positions[5], positions[4], positions[2], positions[0] };

            FrameSorter.SortByMode(items, SortModeCatalog.All[mode]);

            Assert.Equal(expected, string.Concat(positions.Select(p => items.IndexOf(p) + 1)));
        }

        [Fact]
        public void NameRuleNumbersInListOrderAndSanitizingReplacesForbiddenCharacters()
        {
            var items = new List<FrameItem> { Frame(0, 0, 1, 1), Frame(0, 0, 1, 1) };
            FrameSorter.ApplyNameRule(items, "图_", 3, "-A");
            Assert.Equal("图_002-A", items[1].BaseName);
            Assert.Equal("图_001-A.pdf", items[0].FileName);

            Assert.Equal("a_b_c__d", NameHelper.SanitizeFileName("a/b:c*?d", "x"));
            Assert.Equal("x", NameHelper.SanitizeFileName("  ", "x"));
        }

        [Fact]
        public void SettingsSurviveSaveAndLoadAndFallBackToTheDialogsDefaults()
        {
            string file = Path.Combine(SetupEngineTests.AppData, "ChemToolbox", "settings.xml");
            if (File.Exists(file)) File.Delete(file);
            AppSettings defaults = AppSettings.Load();
            Assert.Equal(3.0, defaults.MarginMm);
            Assert.True(defaults.MergePdf && defaults.OpenPdf);
            Assert.Equal(0.30, defaults.LineWeightMm);
            Assert.Equal(3, defaults.NumberLength);
            Assert.Equal("从左到右，从上到下", defaults.SortMode);

            defaults.SortMode = "按选择的顺序";
            defaults.LineWeightMm = 0.15;
            defaults.MergePdf = false;
            defaults.Save();
            AppSettings loaded = AppSettings.Load();
            Assert.Equal("按选择的顺序", loaded.SortMode);
            Assert.Equal(0.15, loaded.LineWeightMm);
            Assert.False(loaded.MergePdf);

            File.WriteAllText(file, "<AppSettings><MarginMm>x");
            Assert.Equal(3.0, AppSettings.Load().MarginMm);
            File.Delete(file);
        }
    }
}

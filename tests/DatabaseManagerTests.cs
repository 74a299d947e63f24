/*
 * Redirects XDG_CONFIG_HOME to a random temporary folder so the first DatabaseManager
 * initialization writes its imported files there, then snapshots the bytes of those files. Each
 * test's constructor writes the snapshot back and initializes again, so frequency raises or
 * phrases saved by one test do not reach the next. The tests then check candidate ordering, paging
 * and its markers, fuzzy s/sh matching, phrase matching by full syllables or initials, and that
 * changes survive a fresh InitializeDatabase call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PriroMex.Tests
{
    // Points the application-data folder at a fresh temporary folder before DatabaseManager is
    // first touched, runs the first-run import there and keeps the files it wrote.
    public class DatabaseFixture
    {
        /// <summary>
        /// The PriroMex subfolder of the temporary config home, where the tests expect the data
        /// files.
        /// </summary>
        public readonly string Folder;
        /// <summary>
        /// Recorded before the first initialization, so the first test can show that the import
        /// created the folder.
        /// </summary>
        public readonly bool FolderExistedBefore;
        /// <summary>
        /// Full path to file contents, taken once right after the import and shared by every test
        /// through the class fixture.
        /// </summary>
        public readonly Dictionary<string, byte[]> ImportedFiles = new Dictionary<string, byte[]>();

        public DatabaseFixture()
        {
            // A random folder name, so the first-run import path is the one that runs.
            string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            Folder = Path.Combine(home, "PriroMex");
            // Checked before InitializeDatabase so it shows the state before the import.
            FolderExistedBefore = Directory.Exists(Folder);
            DatabaseManager.InitializeDatabase();
            // Only files directly in the folder are snapshotted.
            foreach (string path in Directory.GetFiles(Folder))
            {
                ImportedFiles[path] = File.ReadAllBytes(path);
            }
        }
    }

    // One class, so the tests of the static class never run in parallel.
    public class DatabaseManagerTests : IClassFixture<DatabaseFixture>
    {
        private readonly DatabaseFixture _fixture;

        // Each test starts from the imported files, whatever the tests before it learnt.
        public DatabaseManagerTests(DatabaseFixture fixture)
        {
            _fixture = fixture;
            foreach (var file in fixture.ImportedFiles)
            {
                // Overwrites each imported file with its snapshot, undoing what earlier tests
                // saved to it.
                File.WriteAllBytes(file.Key, file.Value);
            }
            DatabaseManager.InitializeDatabase();
        }

        /// <summary>
        /// Turns the params syllables into the list the manager takes. Page numbers start at 1.
        /// </summary>
        private static List<string> FindPhrases(int pageNumber, int pageSize, out int totalCount, params string[] sequence)
        {
            return DatabaseManager.FindPhrasesByPinyinSequence(sequence.ToList(), pageNumber, pageSize, out totalCount);
        }

        [Fact]
        public void InitializeDatabase_ImportsOnFirstRunAndLoadsTheSavedFilesLater()
        {
            Assert.False(_fixture.FolderExistedBefore);
            // An ordinal sort gives a fixed order, and exactly these three files must exist.
            Assert.Equal(new[] { "PhraseCharacters.json", "Phrases.json", "PinYinData.json" },
                _fixture.ImportedFiles.Keys.Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
            Assert.Equal(new[] { "长" }, DatabaseManager.FindCharactersByPinyin("zhang"));

            // A later start reads the saved files instead of importing again.
            File.WriteAllText(Path.Combine(_fixture.Folder, "PinYinData.json"),
                "[{\"Character\":\"字\",\"Frequency\":1,\"ID\":1,\"Pinyin\":\"zi\",\"Strokes\":6}]");
            DatabaseManager.InitializeDatabase();
            // The saved file holds one row, so the top list has one entry instead of 24, proving
            // the file was read and not imported again.
            Assert.Equal(new[] { "字" }, DatabaseManager.FindTop24CharactersByFrequency());
        }

        [Fact]
        public void FindCharactersByPinyin_PutsCommonerCharactersFirstThenFewerStrokes()
        {
            int totalCount;
            Assert.Equal("是时什事十始", string.Concat(DatabaseManager.FindCharactersByPinyin("shi")));
            // With a page size of 2, page 3 holds items 5 and 6 of the full list "是时什事十始".
            // totalCount is all six.
            Assert.Equal("十始", string.Concat(DatabaseManager.FindCharactersByPinyin("shi", 3, 2, out totalCount)));
            Assert.Equal(6, totalCount);
        }

        [Fact]
        public void FindCharactersByPinyinCCH_FindsTheSyllableWithAndWithoutH()
        {
            int totalCount;
            // The "zh" characters 之只知 mix into the "z" ones in the same frequency-then-strokes
            // order.
            Assert.Equal("子之自只知字资", string.Concat(DatabaseManager.FindCharactersByPinyinCCH("zi")));
            // Page 2 of size 4 starts at item 5, so only three items remain. totalCount counts all
            // seven.
            Assert.Equal("知字资", string.Concat(DatabaseManager.FindCharactersByPinyinCCH("zi", 2, 4, out totalCount)));
            Assert.Equal(7, totalCount);
        }

        [Fact]
        public void FindTop24CharactersByFrequency_GivesTheCommonestDistinctCharacters()
        {
            // The expected list has exactly 24 characters, with no character repeated.
            Assert.Equal("一了人个上大不中为他们在有我这来的和国是也子下之",
                string.Concat(DatabaseManager.FindTop24CharactersByFrequency()));
        }

        [Fact]
        public void IncreaseCharacterFrequency_RaisesEveryReadingAndLastsAfterRestart()
        {
            // 重 reads zhong and chong; 中 leads the first list and 冲 the second.
            Assert.Equal("中", DatabaseManager.FindCharactersByPinyin("zhong")[0]);
            Assert.Equal("冲", DatabaseManager.FindCharactersByPinyin("chong")[0]);
            // Each call raises the character's frequency. Both the zhong and the chong lists
            // change, so every reading row is raised.
            for (int i = 0; i < 21; i++)
            {
                DatabaseManager.IncreaseCharacterFrequency("重");
            }
            // Reloading from disk shows the raised frequency was saved, not just held in memory.
            DatabaseManager.InitializeDatabase();
            Assert.Equal("重", DatabaseManager.FindCharactersByPinyin("zhong")[0]);
            Assert.Equal("重", DatabaseManager.FindCharactersByPinyin("chong")[0]);
        }

        [Fact]
        public void FindPhrasesByPinyinSequence_MatchesSyllablesOrInitials()
        {
            int totalCount;
            // Full syllables match only 中国.
            Assert.Equal(new[] { "中国" }, FindPhrases(1, 9, out totalCount, "zhong", "guo"));
            Assert.Equal(1, totalCount);
            // Single letters act as initials, giving three phrases in this order.
            Assert.Equal(new[] { "中国", "这个", "资格" }, FindPhrases(1, 9, out totalCount, "z", "g"));
        }

        [Fact]
        public void FindPhrasesStartingWith_AndByFirstCharacterAndSecondPinyin_FollowAPickedCharacter()
        {
            Assert.Equal(new[] { "中国", "中心", "中间" }, DatabaseManager.FindPhrasesStartingWith("中"));
            // "x" matches the second syllable by its initial, so only 中心 is kept.
            Assert.Equal(new[] { "中心" }, DatabaseManager.FindPhrasesByFirstCharacterAndSecondPinyin("中", "x"));
        }

        [Fact]
        public void AddPhrase_StoresANewPhraseWithItsReadings()
        {
            int totalCount;
            DatabaseManager.AddPhrase("名字");
            // Reloading checks that the phrase was saved. Its readings come from its characters,
            // so "ming zi" finds it.
            DatabaseManager.InitializeDatabase();
            Assert.Equal(new[] { "名字" }, FindPhrases(1, 9, out totalCount, "ming", "zi"));
        }

        [Fact]
        public void SyllablesMatchExactly_AndOtherSingleLettersAsPrefixes()
        {
            Assert.Contains("啊", DatabaseManager.FindCharactersByPinyin("a"));
            // "a" is a full syllable and matches exactly, so 爱 (ai) is left out.
            Assert.DoesNotContain("爱", DatabaseManager.FindCharactersByPinyin("a"));
            Assert.Contains("四", DatabaseManager.FindCharactersByPinyin("si"));
            Assert.DoesNotContain("是", DatabaseManager.FindCharactersByPinyin("si"));
            // 着 reads zhe, zhao and zhuo, and still comes once.
            var z = DatabaseManager.FindCharactersByPinyin("z");
            // No character repeats, even one with several readings.
            Assert.Equal(z.Distinct(), z);
            Assert.Contains("中", z);
            Assert.Contains("字", z);
            Assert.Contains("长", z);
        }

        [Fact]
        public void FuzzyLookups_BlurSAndSh()
        {
            Assert.Contains("四", DatabaseManager.FindCharactersByPinyinCCH("si"));
            // The fuzzy lookup maps "si" onto "shi" as well, but the lookups below show the
            // reverse does not happen.
            Assert.Contains("是", DatabaseManager.FindCharactersByPinyinCCH("si"));
            Assert.Contains("是", DatabaseManager.FindCharactersByPinyinCCH("sh"));
            Assert.DoesNotContain("四", DatabaseManager.FindCharactersByPinyinCCH("sh"));
            Assert.Contains("是", DatabaseManager.FindCharactersByPinyinCCH("shi"));
            Assert.DoesNotContain("四", DatabaseManager.FindCharactersByPinyinCCH("shi"));
        }

        [Fact]
        public void PagedLookups_PutTogetherGiveTheUnpagedListAndCountDistinctCharacters()
        {
            int totalCount = 0, fuzzyTotalCount = 0;
            var pages = new List<string>();
            var fuzzyPages = new List<string>();
            // Four pages of five must hold every "z" result for the joined pages to equal the
            // unpaged list. The count checks then show that totalCount counts distinct characters.
            for (int page = 1; page <= 4; page++)
            {
                pages.AddRange(DatabaseManager.FindCharactersByPinyin("z", page, 5, out totalCount));
                fuzzyPages.AddRange(DatabaseManager.FindCharactersByPinyinCCH("z", page, 5, out fuzzyTotalCount));
            }
            Assert.Equal(DatabaseManager.FindCharactersByPinyin("z"), pages);
            Assert.Equal(pages.Count, totalCount);
            Assert.Equal(DatabaseManager.FindCharactersByPinyinCCH("z"), fuzzyPages);
            Assert.Equal(fuzzyPages.Count, fuzzyTotalCount);
        }

        [Fact]
        public void PhrasePages_GetPagingMarkersOnlyWhenThereIsMoreThanOnePage()
        {
            int totalCount;
            // With a page size of 1 and three phrases, page 1 gets only ">>>", the middle page
            // gets both markers, and the last page gets only "<<<". The markers are not counted in
            // totalCount.
            Assert.Equal(new[] { "中国", ">>>" }, FindPhrases(1, 1, out totalCount, "z", "g"));
            Assert.Equal(3, totalCount);
            Assert.Equal(new[] { "这个", "<<<", ">>>" }, FindPhrases(2, 1, out totalCount, "z", "g"));
            Assert.Equal(new[] { "资格", "<<<" }, FindPhrases(3, 1, out totalCount, "z", "g"));
            // When everything fits on one page, no markers are added.
            Assert.Equal(new[] { "中国", "这个", "资格" }, FindPhrases(1, 3, out totalCount, "z", "g"));
            // A single syllable finds no phrases and totalCount is 0. Three syllables also find
            // none.
            Assert.Empty(FindPhrases(1, 9, out totalCount, "zhong"));
            Assert.Equal(0, totalCount);
            Assert.Empty(FindPhrases(1, 9, out totalCount, "zhong", "guo", "jia"));
        }

        [Fact]
        public void AddPhrase_RaisesAKnownPhraseAndLeavesOtherLengthsOut()
        {
            DatabaseManager.AddPhrase("中间");
            DatabaseManager.AddPhrase("中");
            DatabaseManager.AddPhrase("中国人");
            DatabaseManager.InitializeDatabase();
            // Adding the known phrase 中间 moves it to the front. The one-character and
            // three-character strings do not appear among the phrases starting with 中.
            Assert.Equal(new[] { "中间", "中国", "中心" }, DatabaseManager.FindPhrasesStartingWith("中"));
        }
    }
}

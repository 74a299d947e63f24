/*
 * Keeps three in-memory tables: character readings, phrases, and each phrase's characters with
 * their readings. They are saved as JSON files under the user's application data folder. On first
 * run the tables are built from embedded resources; later runs load them from those files. The
 * static lists are shared by every lookup, so lookups return nothing useful until
 * InitializeDatabase has filled them. Lookups filter by pinyin and rank by frequency descending,
 * then by stroke count. IncreaseCharacterFrequency and AddPhrase change those rankings and rewrite
 * the affected file at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using PriroMex.Properties;

namespace PriroMex
{
    public class DatabaseManager
    {
        /// <summary>
        /// Set once in the static constructor from the roaming application data path; the three
        /// file paths below are all built inside this folder.
        /// </summary>
        private static string _configFolder;
        private static string _pinYinDataFilePath;
        private static string _phrasesFilePath;
        private static string _phraseCharactersFilePath;

        /// <summary>
        /// Shared static tables that every query reads; LoadDataFromJsonFiles replaces them, while
        /// the importers append to them.
        /// </summary>
        private static List<PinYinData> _pinYinDataList;
        private static List<Phrase> _phrasesList;
        private static List<PhraseCharacter> _phraseCharactersList;

        /// <summary>
        /// The lists start empty here, so calling a lookup before InitializeDatabase returns empty
        /// results rather than throwing.
        /// </summary>
        static DatabaseManager()
        {
            // 获取配置文件夹路径
            _configFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PriroMex");
            _pinYinDataFilePath = Path.Combine(_configFolder, "PinYinData.json");
            _phrasesFilePath = Path.Combine(_configFolder, "Phrases.json");
            _phraseCharactersFilePath = Path.Combine(_configFolder, "PhraseCharacters.json");

            _pinYinDataList = new List<PinYinData>();
            _phrasesList = new List<Phrase>();
            _phraseCharactersList = new List<PhraseCharacter>();
        }

        /// <summary>
        /// One row per character and reading pair. A character with several readings has several
        /// rows, which is why every character query ends in Distinct.
        /// </summary>
        [DataContract]
        private class PinYinData
        {
            [DataMember]
            public int ID { get; set; }
            [DataMember]
            public string Character { get; set; }
            [DataMember]
            public string Pinyin { get; set; }
            [DataMember]
            public int Strokes { get; set; }
            [DataMember]
            public int Frequency { get; set; }
        }

        /// <summary>
        /// ID is the key that PhraseCharacter.PhraseID refers to; IDs are 1-based.
        /// </summary>
        [DataContract]
        private class Phrase
        {
            [DataMember]
            public int ID { get; set; }
            [DataMember(Name = "PhraseText")]
            public string PhraseText { get; set; }
            [DataMember]
            public int Frequency { get; set; }
        }

        /// <summary>
        /// One row per character position in a phrase, with a 0-based CharacterIndex. Two-character
        /// phrases therefore have rows with index 0 and 1, which the phrase lookups join on.
        /// </summary>
        [DataContract]
        private class PhraseCharacter
        {
            [DataMember]
            public int PhraseID { get; set; }
            [DataMember]
            public string Character { get; set; }
            [DataMember]
            public int CharacterIndex { get; set; }
            [DataMember]
            public string Pinyin { get; set; }
        }

        /// <summary>
        /// Shape of the embedded character resource. It uses one-letter JSON keys A to D and holds
        /// one entry per character with all its readings; the importer flattens it into PinYinData
        /// rows.
        /// </summary>
        [DataContract]
        private class PinYinDataItem
        {
            [DataMember(Name = "A")]
            public string Character { get; set; }
            [DataMember(Name = "B")]
            public List<string> Pinyins { get; set; }
            [DataMember(Name = "C")]
            public int Strokes { get; set; }
            [DataMember(Name = "D")]
            public int Frequency { get; set; }
        }

        /// <summary>
        /// Shape of the embedded phrase resource; Pinyins is read position by position against the
        /// characters of PhraseText.
        /// </summary>
        [DataContract]
        private class WordDataItem
        {
            [DataMember(Name = "A")]
            public string PhraseText { get; set; }
            [DataMember(Name = "B")]
            public List<string> Pinyins { get; set; }
        }

        // 泛用的 JSON 序列化与反序列化方法
        private static void SaveToJsonFile<T>(string filePath, List<T> data)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(List<T>));
            // FileMode.Create truncates an existing file, so each save rewrites the whole list
            // rather than appending.
            using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
            {
                serializer.WriteObject(fileStream, data);
            }
        }

        /// <summary>
        /// A missing file gives an empty list, as does a file whose JSON is null. Malformed JSON is
        /// not caught here and propagates to the caller.
        /// </summary>
        private static List<T> LoadFromJsonFile<T>(string filePath)
        {
            if (File.Exists(filePath))
            {
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(List<T>));
                using (FileStream fileStream = new FileStream(filePath, FileMode.Open))
                {
                    var data =  (List<T>)deserializer.ReadObject(fileStream);
                    return data ?? new List<T>();
                }
            }
            return new List<T>();
        }

        // 初始化数据库
        public static void InitializeDatabase()
        {
            // 确保配置文件夹存在
            if (!Directory.Exists(_configFolder))
            {
                Directory.CreateDirectory(_configFolder);
            }

            // 检查 JSON 文件是否都已存在
            if (File.Exists(_pinYinDataFilePath) && File.Exists(_phrasesFilePath) && File.Exists(_phraseCharactersFilePath))
            {
                LoadDataFromJsonFiles();
            }
            else
            {
                ImportData();   
            }
        }

        // 从 JSON 文件加载数据
        private static void LoadDataFromJsonFiles()
        {
            _pinYinDataList = LoadFromJsonFile<PinYinData>(_pinYinDataFilePath);
            _phrasesList = LoadFromJsonFile<Phrase>(_phrasesFilePath);
            _phraseCharactersList = LoadFromJsonFile<PhraseCharacter>(_phraseCharactersFilePath);
        }

        // 导入数据
        private static void ImportData()
        {
            // Both importers catch their own exceptions, so the saves below still run if a
            // resource fails to parse, writing whatever rows were added up to that point.
            ImportPinYinData(); 
            ImportPhrasesData();

            // 保存数据到 JSON 文件
            SaveToJsonFile(_pinYinDataFilePath, _pinYinDataList);
            SaveToJsonFile(_phrasesFilePath, _phrasesList);
            SaveToJsonFile(_phraseCharactersFilePath, _phraseCharactersList);
        }

        // 导入汉字拼音数据
        private static void ImportPinYinData()
        {
            // Any failure while decoding or parsing the resource is caught and ignored, leaving
            // only the rows added before it.
            try
            {
                // 读取资源内容（UTF-8 编码）
                var jsonData = DeserializeJson<List<PinYinDataItem>>(Encoding.UTF8.GetString(Resources.PinYinData));

                // 遍历反序列化后的数据并处理
                int id = 1;
                // The id counter advances per reading, not per character: a first character with
                // two readings gets IDs 1 and 2, and the next character starts at 3.
                foreach (var item in jsonData)
                {
                    // The resource frequency is multiplied by ten, so single user selections move
                    // rankings only slowly. Resource values 5 and 6 become 50 and 60, and the
                    // first needs 11 increments to overtake.
                    foreach(var pinyin in item.Pinyins)
                    {
                        // 处理 PinYinData
                        _pinYinDataList.Add(new PinYinData
                        {
                            ID = id++,
                            Character = item.Character,
                            Pinyin = pinyin,
                            Strokes = item.Strokes,
                            Frequency = item.Frequency * 10 //设置频率权重
                        });
                    }

                }
            }
            catch (Exception ex)
            {
            }
        }

        // 导入常用词数据
        private static void ImportPhrasesData()
        {
            // Like the character import, errors are swallowed; phrases added before the failure
            // stay in the lists.
            try
            {
                var jsonData = DeserializeJson<List<WordDataItem>>(Encoding.UTF8.GetString(Resources.Word));

                // Phrase IDs follow resource order starting at 1, and AddPhrase continues from the
                // highest one. Imported phrases start at frequency 0.
                int phraseId = 1;
                foreach (var item in jsonData)
                {
                    // 处理 Phrase
                    _phrasesList.Add(new Phrase
                    {
                        ID = phraseId,
                        PhraseText = item.PhraseText,
                        Frequency = 0
                    });

                    // 处理 PhraseCharacter
                    for (int i = 0; i < item.PhraseText.Length; i++)
                    {
                        // Characters are taken one UTF-16 char at a time, so a character outside
                        // the Basic Multilingual Plane would become two rows.
                        string character = item.PhraseText[i].ToString();
                        // When Pinyins has fewer entries than the phrase has characters, the missing
                        // readings are stored as empty strings.
                        string pinyin = i < item.Pinyins.Count ? item.Pinyins[i] : "";
                        _phraseCharactersList.Add(new PhraseCharacter
                        {
                            PhraseID = phraseId,
                            Character = character,
                            CharacterIndex = i,
                            Pinyin = pinyin
                        });
                    }

                    phraseId++;
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// The string is turned back into UTF-8 bytes because the serializer reads from a stream.
        /// </summary>
        private static T DeserializeJson<T>(string json)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)serializer.ReadObject(stream);
            }
        }

        // 根据拼音在 PinYinTable 中查找对应字数据
        public static List<string> FindCharactersByPinyin(string pinyin)
        {
            List<string> resultList = new List<string>();
            // An exact reading match is used when the input is longer than one letter or is a lone
            // vowel syllable. Otherwise a single letter is treated as an initial and
            // prefix-matched, so "b" finds "ba", "bei" and so on, while "a" finds only "a", not
            // "ai" or "an". A null pinyin throws on Length.
            if (pinyin.Length > 1 || pinyin == "a" || pinyin == "o" || pinyin == "e" || pinyin == "ai" || 
                pinyin == "ei" || pinyin == "ao" || pinyin == "ou" || pinyin == "er")
            {
                // Sorting happens before Distinct, and Distinct keeps the first occurrence. A
                // character with several readings is therefore placed by its best-ranked row.
                resultList = _pinYinDataList
                    .Where(item => item.Pinyin == pinyin)
                    .OrderByDescending(item => item.Frequency)
                    .ThenBy(item => item.Strokes)
                    .Select(item => item.Character).Distinct()
                    .ToList();
            }
            else
            {
                resultList = _pinYinDataList
                    .Where(item => item.Pinyin.StartsWith(pinyin))
                    .OrderByDescending(item => item.Frequency)
                    .ThenBy(item => item.Strokes)
                    .Select(item => item.Character).Distinct()
                    .ToList();  
            }
            return resultList;
        }

        public static List<string> FindCharactersByPinyinCCH(string pinyin)
        {
            // A variant that also accepts zh, ch and sh when z, c or s is typed. An "h" is
            // inserted after the first letter, so "zi" matches both "zi" and "zhi". For other
            // inputs, such as "ba" becoming "bha", the extra form matches no reading.
            List<string> resultList = new List<string>();
            string pinyinWithH= "";
            if (pinyin?.Length >= 1) {
                pinyinWithH = pinyin.Insert(1, "h");
            }
            // Exactly "sh", "ch" or "zh" is treated like an initial and prefix-matched, so "sh"
            // returns every reading starting with "sh". Single letters are prefix-matched too, so
            // "s" already covers "sh" readings.
            if (pinyin.Length > 1 && pinyin != "sh" && pinyin != "ch" && pinyin != "zh" ||
                pinyin == "a" || pinyin == "o" || pinyin == "e" || pinyin == "ai" ||
                pinyin == "ei" || pinyin == "ao" || pinyin == "ou" || pinyin == "er")
            {
                resultList = _pinYinDataList
                    .Where(item => item.Pinyin == pinyin || item.Pinyin == pinyinWithH)
                    .OrderByDescending(item => item.Frequency)
                    .ThenBy(item => item.Strokes)
                    .Select(item => item.Character).Distinct()
                    .ToList();
            }
            else
            {
                resultList = _pinYinDataList
                    .Where(item => item.Pinyin.StartsWith(pinyin))
                    .OrderByDescending(item => item.Frequency)
                    .ThenBy(item => item.Strokes)
                    .Select(item => item.Character).Distinct()
                    .ToList();
            }
            return resultList;
        }

        /// <summary>
        /// A paged version of the lookup above with the same exact-or-prefix rule. pageNumber is
        /// 1-based.
        /// </summary>
        public static List<string> FindCharactersByPinyin(string pinyin, int pageNumber, int pageSize, out int totalCount)
        {
            List<string> resultList = new List<string>();
            IEnumerable<PinYinData> queryResult;
            if (pinyin.Length > 1 || pinyin == "a" || pinyin == "o" || pinyin == "e" || pinyin == "ai" ||
                pinyin == "ei" || pinyin == "ao" || pinyin == "ou" || pinyin == "er")
            {
                queryResult = _pinYinDataList.Where(item => item.Pinyin == pinyin);
            }
            else
            {
                queryResult = _pinYinDataList.Where(item => item.Pinyin.StartsWith(pinyin));
            }
            // totalCount counts distinct characters across all pages, so callers can compute the
            // page count. The deferred query is enumerated again for the page itself.
            totalCount = queryResult.Select(item => item.Character).Distinct().Count();
            if (totalCount == 0)
            {
                return resultList;
            }

            // With pageSize 9, page 1 skips 0 and page 3 skips 18. A page past the end returns an
            // empty list, while totalCount still reports the full count.
            int skipCount = (pageNumber - 1) * pageSize;
            return queryResult.OrderByDescending(item => item.Frequency)
                .ThenBy(item => item.Strokes)
                .Select(item => item.Character).Distinct()
                .Skip(skipCount)
                .Take(pageSize)
                .ToList();
        }

        /// <summary>
        /// A paged version of FindCharactersByPinyinCCH that combines its h-insertion rule with the
        /// same counting and skipping as the paged lookup above.
        /// </summary>
        public static List<string> FindCharactersByPinyinCCH(string pinyin, int pageNumber, int pageSize, out int totalCount)
        {
            List<string> resultList = new List<string>();
            string pinyinWithH = "";
            totalCount = 0;
            if (pinyin?.Length >= 1)
            {
                pinyinWithH = pinyin.Insert(1, "h");
            }
            IEnumerable<PinYinData> queryResult;
            if (pinyin.Length > 1 && pinyin != "sh" && pinyin != "ch" && pinyin != "zh" ||
                pinyin == "a" || pinyin == "o" || pinyin == "e" || pinyin == "ai" ||
                pinyin == "ei" || pinyin == "ao" || pinyin == "ou" || pinyin == "er")
            {
                queryResult = _pinYinDataList.Where(item => item.Pinyin == pinyin || item.Pinyin == pinyinWithH);
            }
            else
            {
                queryResult = _pinYinDataList.Where(item => item.Pinyin.StartsWith(pinyin));
            }
            totalCount = queryResult.Select(item => item.Character).Distinct().Count();
            if (totalCount == 0)
            {
                return resultList;
            }

            int skipCount = (pageNumber - 1) * pageSize;
            return queryResult.OrderByDescending(item => item.Frequency)
                .ThenBy(item => item.Strokes)
                .Select(item => item.Character).Distinct()
                .Skip(skipCount)
                .Take(pageSize)
                .ToList();
        }

        /// <summary>
        /// Distinct comes before Take, so this returns up to 24 different characters, fewer only if
        /// the table holds fewer.
        /// </summary>
        public static List<string> FindTop24CharactersByFrequency()
        {
            return _pinYinDataList.OrderByDescending(item => item.Frequency)
                .ThenBy(item => item.Strokes)
                .Select(item => item.Character).Distinct()
                .Take(24)
                .ToList();
        }

        /// <summary>
        /// Every reading row of the character is incremented, so it rises under all its readings.
        /// The whole character file is rewritten on each call.
        /// </summary>
        public static void IncreaseCharacterFrequency(string character)
        {
            foreach(var item in _pinYinDataList.Where(item => item.Character == character))
            {
                item.Frequency++;
            }
            SaveToJsonFile(_pinYinDataFilePath, _pinYinDataList);
        }

        public static List<string> FindPhrasesByPinyinSequence(List<string> pinyinSequence, int pageNumber, int pageSize, out int totalCount)
        {
            List<string> resultList = new List<string>();            
            totalCount = 0;
            // Only two-syllable sequences are supported; any other count returns an empty list
            // with totalCount 0.
            if (pinyinSequence == null || pinyinSequence.Count != 2)
            {
                return resultList;
            }

            try
            {
                // 先找到字符索引为 0 且拼音匹配第一个拼音的短语 ID
                var firstCharMatchingPhraseIds = new HashSet<int>();
                // Each syllable is prefix-matched, so ["n", "h"] finds phrases whose first reading
                // starts with "n" and second with "h". The first pass collects candidate IDs, and
                // the second keeps only those that also match at position 1.
                foreach (var pc in _phraseCharactersList)
                {
                    if (pc.CharacterIndex == 0 && pc.Pinyin.StartsWith(pinyinSequence[0]))
                    {
                        firstCharMatchingPhraseIds.Add(pc.PhraseID);
                    }
                }

                // 再在上述结果中找到字符索引为 1 且拼音匹配第二个拼音的短语 ID
                var matchingPhraseIds = new HashSet<int>();                
                foreach (var pc in _phraseCharactersList)
                {
                    if (pc.CharacterIndex == 1 && pc.Pinyin.StartsWith(pinyinSequence[1]) &&
                        firstCharMatchingPhraseIds.Contains(pc.PhraseID))
                    {
                        matchingPhraseIds.Add(pc.PhraseID);
                    }
                }

                // totalCount counts matching phrases only; the navigation markers added below are
                // not included.
                totalCount = matchingPhraseIds.Count;
                int skipCount = (pageNumber - 1) * pageSize;

                // 获取对应的短语文本，按 Frequency 降序排序
                resultList = _phrasesList                    
                    .Join(matchingPhraseIds, phrase => phrase.ID, id => id, (phrase, id) => new { phrase, id })
                    .OrderByDescending(e => e.phrase.Frequency)
                    .Select(e => e.phrase.PhraseText)
                    .Skip(skipCount)
                    .Take(pageSize)
                    .ToList();

                // "<<<" and ">>>" are appended after the page as ordinary entries, so the list can
                // hold pageSize + 2 items. For example, with 25 matches and size 10, page 2 gets
                // both markers (2 < ceiling 2.5 = 3), while page 3 gets only "<<<".
                if (totalCount > pageSize)
                {
                    if (pageNumber > 1)
                        resultList.Add("<<<");
                    if (pageNumber < Math.Ceiling((double)totalCount / pageSize))
                    {
                        resultList.Add(">>>");
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return resultList;
        }

        // 查找以指定字符开始的常用词，并按频率降序排序
        public static List<string> FindPhrasesStartingWith(string firstCharacter)
        {
            List<string> resultList = new List<string>();
            if (string.IsNullOrEmpty(firstCharacter))
            {
                return resultList;
            }

            try
            {
                // This matches the exact first character, not its reading, and returns at most the
                // 10 most frequent phrases.
                resultList = _phraseCharactersList
                    .Where(pc => pc.CharacterIndex == 0 && pc.Character == firstCharacter)
                    .Join(_phrasesList, pc => pc.PhraseID, phrase => phrase.ID, (pc, phrase) => new { pc, phrase })
                    .OrderByDescending(e => e.phrase.Frequency)                    
                    .Select(e => e.phrase.PhraseText)
                    .Take(10)
                    .ToList();
            }
            catch (Exception ex)
            {
            }
            return resultList;
        }

        // 查找以指定汉字为首字且第二个汉字拼音匹配给定拼音的常用词，并按频率降序排序
        public static List<string> FindPhrasesByFirstCharacterAndSecondPinyin(string firstCharacter, string secondPinyin)
        {
            List<string> resultList = new List<string>();
            if (string.IsNullOrEmpty(firstCharacter) || string.IsNullOrEmpty(secondPinyin))
            {
                return resultList;
            }

            try
            {
                // 先找到符合条件的短语 ID
                var matchingPhraseIds = _phraseCharactersList
                    .Join(_phraseCharactersList, pc1 => pc1.PhraseID, pc2 => pc2.PhraseID, (pc1, pc2) => new { pc1, pc2 })
                    .Where(e => e.pc1.CharacterIndex == 0 && e.pc2.CharacterIndex == 1 && e.pc1.Character == firstCharacter && e.pc2.Pinyin.StartsWith(secondPinyin))
                    .Select(e => e.pc1.PhraseID);

                // 再根据这些 ID 从短语表中获取对应的短语
                resultList = _phrasesList
                    .Where(phrase => matchingPhraseIds.Contains(phrase.ID))
                    .OrderByDescending(phrase => phrase.Frequency)
                    .Select(phrase => phrase.PhraseText)
                    .Take(10)
                    .ToList();
            }
            catch (Exception ex)
            {
            }
            return resultList;
        }

        // 添加常用词到 Phrases 表并更新相关表数据
        public static void AddPhrase(string phrase)
        {
            // Only two-character phrases are accepted, matching the two-syllable phrase lookup;
            // anything else is ignored silently.
            if (string.IsNullOrEmpty(phrase) || phrase.Length != 2)
            {
                return;
            }

            try
            {
                // 检查是否已存在该常用词
                var existingPhrase = _phrasesList.FirstOrDefault(p => p.PhraseText == phrase);
                // A phrase that is already known only gains one frequency, and only the phrase
                // file is saved.
                if (existingPhrase != null)
                {
                    // 若已存在则更新频率
                    existingPhrase.Frequency++;
                    SaveToJsonFile(_phrasesFilePath, _phrasesList);
                    return;
                }

                // 确定新的 phraseId
                int phraseId = _phrasesList.Count > 0 ? _phrasesList.Max(p => p.ID) + 1 : 1;               

                // 添加 Phrase
                var newPhrase = new Phrase
                {
                    ID = phraseId,
                    PhraseText = phrase,
                    Frequency = 1
                };
                _phrasesList.Add(newPhrase);

                // 添加 PhraseCharacter
                for (int i = 0; i < phrase.Length; i++)
                {
                    string character = phrase[i].ToString();
                    // The first reading row found for the character is used, so a character with
                    // several readings gets whichever appears first in the table. An unknown
                    // character gets "", which never matches a non-empty prefix in
                    // FindPhrasesByPinyinSequence, though FindPhrasesStartingWith still finds the
                    // phrase by its character.
                    string pinyin = _pinYinDataList.FirstOrDefault(p => p.Character == character)?.Pinyin ?? "";
                    _phraseCharactersList.Add(new PhraseCharacter
                    {
                        PhraseID = phraseId,
                        Character = character,
                        CharacterIndex = i,
                        Pinyin = pinyin
                    });
                }

                // 保存修改到 JSON 文件
                SaveToJsonFile(_phrasesFilePath, _phrasesList);
                // The character reading file is not touched here, since adding a phrase never
                // changes character frequencies.
                SaveToJsonFile(_phraseCharactersFilePath, _phraseCharactersList);
            }
            catch (Exception ex)
            {
            }
        }
    }
}

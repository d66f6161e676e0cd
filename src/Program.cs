namespace ProfileMaker
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using Microsoft.Win32;
    using Newtonsoft.Json.Linq;
    class Program
    {
        private const string PROGRAM_ENVIRONMENT_FILE = "prog.env";
        static void Main(string[] args)
        {
            CreateProfiles();
        }
        static void CreateProfiles()
        {
            List<Dictionary<string, string>> programs = new List<Dictionary<string, string>>();
            string file_json = File.ReadAllText(PROGRAM_ENVIRONMENT_FILE);
            JObject root = JObject.Parse(file_json);
            JArray programs_json = (JArray)root["programs"];

            for (int i = 0; i < programs_json.Count; i++)
            {
                JObject program_json = (JObject)programs_json[i];
                Dictionary<string, string> program_dic = new Dictionary<string, string>();
                // Every field must be present in each program entry. A missing one makes the
                // indexer return null, and the ToString call then ends the run.
                program_dic.Add("progName", program_json["progName"].ToString());
                program_dic.Add("procName", program_json["procName"].ToString());
                program_dic.Add("regType", program_json["regType"].ToString());
                program_dic.Add("regPath", program_json["regPath"].ToString());
                program_dic.Add("nameKey", program_json["nameKey"].ToString());
                program_dic.Add("versionKey", program_json["versionKey"].ToString());
                program_dic.Add("nameExclude", program_json["nameExclude"].ToString());
                program_dic.Add("versionExclude", program_json["versionExclude"].ToString());
                program_dic.Add("installDir", program_json["installDir"].ToString());
                program_dic.Add("uninstallRegPath", program_json["uninstallRegPath"].ToString());
                program_dic.Add("uninstallString", program_json["uninstallString"].ToString());

                programs.Add(program_dic);
            }
            // 결과를 파일로 남깁니다.
            try { Directory.Delete("profiles", true); }
            catch { }
            Directory.CreateDirectory("profiles");

            foreach (Dictionary<string, string> pro in programs)
            {
                string regType = pro["regType"];
                RegistryKey regKey = null;
                RegistryKey uninstallRegKey = null;
                // A regType other than "machine" or "user" leaves both keys null, the same as
                // "none".
                switch (regType)
                {
                    case "machine":
                        regKey = Registry.LocalMachine;
                        uninstallRegKey = Registry.LocalMachine;
                        break;
                    case "user":
                        regKey = Registry.CurrentUser;
                        uninstallRegKey = Registry.CurrentUser;
                        break;
                    case "none":
                        regKey = null;
                        uninstallRegKey = null;
                        break;
                }
                // Registry Path 뒤에 ~ 문자가 있다면 (ex; 프로그램명~) 
                // 레지스트리 패스나 값이 버전에 따라 변동이 있을 경우 
                // 포함된 프로그램명이 같은 곳 중에서 최신 버전에 해당하는 Key로 재설정
                regKey = FindRecentlyRegKey(regKey, pro["regPath"], pro);
                uninstallRegKey = FindRecentlyRegKey(uninstallRegKey, pro["uninstallRegPath"], pro);
                // nameKey, versionKey, installDir, uninstallString
                // 는 값이 바로 오지 않을 수 있다.
                SyncRegData(regKey, uninstallRegKey, pro);

                string nameKey = pro["nameKey"];
                string versionKey = pro["versionKey"];
                string installDir = pro["installDir"];
                string uninstallString = pro["uninstallString"];

                Console.WriteLine("설치 프로그램명: {0}", nameKey);
                Console.WriteLine("설치 버전: {0}", versionKey);
                Console.WriteLine("설치 위치: {0}", installDir);
                Console.WriteLine("제거 명렁어: {0}", uninstallString);

                MakeProfile(pro);
                if (regKey != null) { regKey.Close(); }
                if (uninstallRegKey != null) { uninstallRegKey.Close(); }

                Console.WriteLine("");
            }
        }
        /// <summary>
        /// dictionary에 1차적으로 설정된 설정을 확실한 값으로 설정하는 함수
        /// configuration에 입력 가능한 값은 
        /// 1) 일반 값 => 아무런 수정 없이 그대로 설정
        /// 2) alt? 대체문자열: 문자열에 대한 설정 값이 key에 대한 것이 없다면 대체 문자열을 사용. 문자열에 대한 설정이 key에 대한 것이면 다음에 적힌 문자열로 대체
        /// 3) key: 레지스트리 항목의 값
        /// 4) ref: 다른 dictionary 속성의 값
        /// 5) file: 파일의 값
        /// </summary>
        static string GetAttrValue(RegistryKey tempRegKey, string keyname, string dicKey, Dictionary<string, string> dic, bool enableRef = true)
        {
            string getValue = "";
            try
            {
                if (keyname.StartsWith("alt?"))
                {
                    // The main part runs from after "alt?" up to the last "?", so it may contain
                    // "?" itself; for example "alt?key:DisplayName?Foo" gives main
                    // "key:DisplayName" and alternative "Foo". The main part always resolves with
                    // references enabled.
                    string mainKey = keyname.Substring(4, keyname.LastIndexOf("?") - 4);
                    string altKey = keyname.Substring(keyname.LastIndexOf("?") + 1);
                    getValue = GetAttrValue(tempRegKey, mainKey, dicKey, dic, true);
                    // value가 빈값이라면
                    if (getValue.Length == 0)
                    {
                        // The alternative is used only when the main part resolves to an empty
                        // string, and it keeps the caller's reference setting.
                        getValue = GetAttrValue(tempRegKey, altKey, dicKey, dic, enableRef);
                    }
                }
                else if (keyname.StartsWith("key:"))
                {
                    // A value that does not exist yields the default "". A value that is not a
                    // string makes the cast throw, and that also ends as "".
                    if (tempRegKey != null) { getValue = (string)tempRegKey.GetValue(keyname.Substring(4), ""); }
                }
                else if (keyname.StartsWith("ref:"))
                {
                    if (enableRef)
                    {
                        // The text after "ref:" names another entry of the dictionary, whose
                        // stored configuration string is resolved again with the same registry
                        // key. A missing entry throws, and the catch below turns that into an
                        // empty result.
                        getValue = GetAttrValue(tempRegKey, dic[keyname.Substring(4)], dicKey, dic, enableRef);
                    }
                }
                else if (keyname.StartsWith("file:"))
                {
                    string exePath = keyname.Substring(5);
                    // "file:" reads a version only for versionKey, and only when the file exists.
                    // For any other entry it yields "".
                    if (dicKey.Equals("versionKey") && File.Exists(exePath))
                    {
                        FileVersionInfo verInfo = FileVersionInfo.GetVersionInfo(exePath);
                        // A file with no version resource has no FileVersion and gives "".
                        getValue = verInfo.FileVersion ?? "";
                    }
                }
                else
                {
                    // A value with no known prefix is used literally.
                    getValue = keyname;
                }
            }
            catch
            {
            }

            return getValue;
        }
        /// <summary>
        /// Windows 레지스트리의 rootkey 하단 키 중에서 파라매터 값이 전체경로일 경우에는 매치되는 레지스트리 키를 반환.
        /// 만약 파라매터에 ~ 문자열이 포함된다면 이 문자를 기준으로 앞 부분 문자열은 SubKey의 경로로 이해하며 ~ 뒷 부분의 문자열은 SubKey Path 중 하층 폴더가 해당 문자열로 시작하는 곳을 선택하며 하층 폴더가 여러개일 경우는 문자열을 포함하고 가장 상위 버전에 속하는 폴더를 선택.
        /// </summary>
        static RegistryKey FindRecentlyRegKey(RegistryKey regKey, string regPathFull, Dictionary<string, string> dic)
        {
            string findLastVersion = "";
            RegistryKey lastVersionRegKey = null;

            if (regKey != null)
            {
                if (regPathFull.Contains("~"))
                {
                    // The path is split at its last backslash. For example "SOFTWARE\Foo\Bar~"
                    // gives the parent "SOFTWARE\Foo" and the keyword "Bar".
                    string parentsPath = regPathFull.Substring(0, regPathFull.LastIndexOf("\\"));
                    string searchKeyword = regPathFull.Substring(regPathFull.LastIndexOf("\\") + 1);
                    searchKeyword = searchKeyword.Replace("~", "");
                    // Registry에서 ~ 이전까지의 Key Path를 찾는다.
                    RegistryKey refKey = regKey.OpenSubKey(parentsPath);
                    // When the parent path is missing the result is null, so every "key:" setting
                    // for this program resolves to empty.
                    if (refKey == null) { return null; }
                    string[] sub_key_names = refKey.GetSubKeyNames();
                    foreach (string subKeyName in sub_key_names)
                    {
                        // An empty keyword, as with a trailing "\~", lets every subkey of the
                        // parent take part.
                        if (searchKeyword.Length == 0 || subKeyName.StartsWith(searchKeyword))
                        {
                            RegistryKey foundKey = refKey.OpenSubKey(subKeyName);
                            string sub_setting = dic["nameKey"];
                            // References are disabled here, so a "ref:" name configuration gives
                            // an empty name while subkeys are being matched.
                            string sub_name_value = GetAttrValue(foundKey, sub_setting, "nameKey", dic, false);
                            // The subkey is considered only if its resolved name contains
                            // progName. An empty progName therefore matches every subkey.
                            if (sub_name_value.Contains(dic["progName"]))
                            {
                                sub_setting = dic["versionKey"];
                                string sub_version_value = GetAttrValue(foundKey, sub_setting, "versionKey", dic, true);
                                // s1.CompareTo(s2) < 0 : s1이 s2보다 앞에 온다. s1이 버전이 낮다. 
                                // s1.CompareTo(s2) > 0 : s1이 s2보다 뒤에 온다. s1이 버전이 높다.
                                // s1.CompareTo(s2) == 0 : s1이 s2보다 순서가 같다. 
                                // Two values that parse as versions (e.g. "9.5" and "10.0") are
                                // compared number by number; otherwise they are compared as strings.
                                Version subVersion, lastVersion;
                                if (Version.TryParse(sub_version_value, out subVersion) && Version.TryParse(findLastVersion, out lastVersion)
                                    ? subVersion.CompareTo(lastVersion) > 0 : sub_version_value.CompareTo(findLastVersion) > 0)
                                {
                                    if (lastVersionRegKey != null) { lastVersionRegKey.Close(); }
                                    lastVersionRegKey = foundKey;
                                    findLastVersion = sub_version_value;
                                }
                            }
                            if (foundKey != null && foundKey != lastVersionRegKey) { foundKey.Close(); }
                        }
                    }
                    refKey.Close();
                }
                else
                {
                    lastVersionRegKey = regKey.OpenSubKey(regPathFull);
                }
            }
            return lastVersionRegKey;
        }
        static string DiffString(string setA, string setB)
        {
            string newStr = setA;
            // Every occurrence of the exclude text is removed. For example "Foo 2020 (x64)" with
            // the exclude "(x64)" becomes "Foo 2020". An empty exclude is skipped, since Replace
            // rejects an empty search string.
            if (setB.Length > 0) { newStr = newStr.Replace(setB, ""); }
            newStr = newStr.Trim();
            return newStr;
        }
        static void SyncRegData(RegistryKey regKey, RegistryKey uninstallRegKey,
            Dictionary<string, string> dic)
        {
            // Results are collected apart from the dictionary and copied back only after the loop.
            // This is needed because entries cannot be written while the dictionary is being
            // enumerated, and it also means every "ref:" still sees the other entries'
            // configuration strings rather than values already resolved.
            Dictionary<string, string> resolvedValues = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> kv in dic)
            {
                if (kv.Key.Equals("uninstallString"))
                {
                    // Only the uninstall command is read under the uninstall key; every other
                    // entry is read under the program key.
                    resolvedValues[kv.Key] = GetAttrValue(uninstallRegKey, kv.Value, kv.Key, dic, true);
                }
                else
                {
                    resolvedValues[kv.Key] = GetAttrValue(regKey, kv.Value, kv.Key, dic, true);
                }
            }
            foreach (KeyValuePair<string, string> kv in resolvedValues)
            {
                dic[kv.Key] = kv.Value;
            }
            // replace exclude to empty
            dic["nameKey"] = DiffString(dic["nameKey"], dic["nameExclude"]);
            dic["versionKey"] = DiffString(dic["versionKey"], dic["versionExclude"]);
        }
        static string CreateFileJSON(string filepath, long size, string cmpType = "name+size", string indentSpace = "    ")
        {
            string fileJSON = indentSpace + "{\n";
            fileJSON += (indentSpace + indentSpace) + "\"filepath\" : \"" + filepath + "\",\n";
            fileJSON += (indentSpace + indentSpace) + "\"size\" : \"" + size.ToString() + "\",\n";
            fileJSON += (indentSpace + indentSpace) + "\"cmpType\" : \"" + cmpType + "\"\n";
            fileJSON += (indentSpace + "}");
            return fileJSON;
        }
        /// <summary>
        /// 프로파일 생성.
        /// installDir가 비어 있지 않다면
        /// 각 파일의 파일명, 크기 정보를 기록한 json 파일을 profiles에 저장
        /// </summary>
        static void MakeProfile(Dictionary<string, string> dic)
        {
            // No profile is written when the install folder resolved to empty or does not exist.
            if (dic["installDir"] != null && dic["installDir"].Length > 0)
            {
                if (Directory.Exists(dic["installDir"]))
                {
                    string result = "{\"verifies\":[\n";
                    string[] files = Directory.GetFiles(dic["installDir"], "*.*", SearchOption.AllDirectories);
                    foreach (string f in files)
                    {
                        long fileSize = new FileInfo(f).Length;
                        // Backslashes are doubled so that paths stay valid inside JSON string
                        // literals.
                        string filepath = f.Replace("\\", "\\\\");
                        string fJSON = CreateFileJSON(filepath, fileSize, "name+size", "    ");
                        // Elements are separated by commas, with none after the last one.
                        if (!result.EndsWith("[\n")) { result += ",\n"; }
                        result += fJSON;
                    }
                    result += ("\n]}");


                    // The profile is named after progName, so two entries with the same progName
                    // overwrite each other.
                    File.WriteAllText("profiles\\" + dic["progName"] + ".pf", result);
                }
            }
        }
    }
}

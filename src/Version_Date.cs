using System;
using System.Collections.Generic;
using LitJson;

/// <summary>
/// A dotted version such as "1.0.2" and its release notes. A new one is 0.0.0. Versions compare
/// number by number, so 1.0.10 is newer than 1.0.9. In the version files it is the JSON object
/// {"version": "1.0.2", "features": [...], "bugs": [...], "improvements": [...]}, the lists
/// optional on read.
/// </summary>
public class Version_Date
{
    const string KeyVersion = "version";
    const string KeyFeatures = "features";
    const string KeyBugs = "bugs";
    const string KeyImprovements = "improvements";

    List<int> m_numbers = new List<int> { 0, 0, 0 };

    public List<string> FeatureInfos = new List<string>();
    public List<string> BugInfos = new List<string>();
    public List<string> ImprovementInfos = new List<string>();

    public void SetVersion(string version)
    {
        m_numbers = new List<int>();
        foreach (string number in version.Split('.'))
        {
            m_numbers.Add(int.Parse(number));
        }
    }

    /// <summary>Raises the last number: 1.0.9 gives 1.0.10.</summary>
    public void IncreasePatchNumber()
    {
        m_numbers[m_numbers.Count - 1]++;
    }

    /// <summary>Below zero when this version is older than other, zero when both are the same.</summary>
    public int CompareTo(Version_Date other)
    {
        for (int i = 0; i < Math.Max(m_numbers.Count, other.m_numbers.Count); ++i)
        {
            int mine = i < m_numbers.Count ? m_numbers[i] : 0;
            int theirs = i < other.m_numbers.Count ? other.m_numbers[i] : 0;
            if (mine != theirs)
            {
                return mine.CompareTo(theirs);
            }
        }
        return 0;
    }

    public override string ToString()
    {
        return string.Join(".", m_numbers);
    }

    public static Version_Date FromJson(JsonData data)
    {
        Version_Date versionDate = new Version_Date();
        versionDate.SetVersion((string)data[KeyVersion]);
        readList(data, KeyFeatures, versionDate.FeatureInfos);
        readList(data, KeyBugs, versionDate.BugInfos);
        readList(data, KeyImprovements, versionDate.ImprovementInfos);
        return versionDate;
    }

    static void readList(JsonData data, string key, List<string> list)
    {
        if (data.ContainsKey(key))
        {
            foreach (JsonData item in data[key])
            {
                list.Add((string)item);
            }
        }
    }

    public void WriteJson(JsonWriter writer)
    {
        writer.WriteObjectStart();
        writer.WritePropertyName(KeyVersion);
        writer.Write(ToString());
        writeList(writer, KeyFeatures, FeatureInfos);
        writeList(writer, KeyBugs, BugInfos);
        writeList(writer, KeyImprovements, ImprovementInfos);
        writer.WriteObjectEnd();
    }

    static void writeList(JsonWriter writer, string key, List<string> list)
    {
        writer.WritePropertyName(key);
        writer.WriteArrayStart();
        foreach (string item in list)
        {
            writer.Write(item);
        }
        writer.WriteArrayEnd();
    }
}

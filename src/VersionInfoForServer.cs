using System.Collections.Generic;
using LitJson;

/// <summary>
/// The server's version_Patch.txt: {"allInOneVersion": V, "patchVersionList": [V, ...]}, each V a
/// Version_Date object. The all-in-one archive is a whole build; each listed version is a patch
/// on the version before it.
/// </summary>
public class VersionInfoForServer
{
    const string KeyAllInOneVersion = "allInOneVersion";
    const string KeyPatchVersionList = "patchVersionList";

    public Version_Date allInOneVersion = new Version_Date();
    public List<Version_Date> patchVersionList = new List<Version_Date>();

    public Version_Date VersionOfAllInOne
    {
        get
        {
            return allInOneVersion;
        }
    }

    /// <summary>The listed versions newer than version, oldest first.</summary>
    public List<Version_Date> getNewVersionDates(Version_Date version)
    {
        List<Version_Date> newVersionDates = patchVersionList.FindAll(item => item.CompareTo(version) > 0);
        newVersionDates.Sort((a, b) => a.CompareTo(b));
        return newVersionDates;
    }

    /// <summary>False when version is older than the all-in-one version, so patches can't reach it.</summary>
    public bool isMyVersionIsValid(Version_Date version)
    {
        return version.CompareTo(allInOneVersion) >= 0;
    }

    public void parseString(string text)
    {
        JsonData data = JsonMapper.ToObject(text);
        allInOneVersion = Version_Date.FromJson(data[KeyAllInOneVersion]);
        patchVersionList = new List<Version_Date>();
        foreach (JsonData item in data[KeyPatchVersionList])
        {
            patchVersionList.Add(Version_Date.FromJson(item));
        }
    }

    public string write()
    {
        JsonWriter writer = new JsonWriter();
        writer.PrettyPrint = true;
        writer.WriteObjectStart();
        writer.WritePropertyName(KeyAllInOneVersion);
        allInOneVersion.WriteJson(writer);
        writer.WritePropertyName(KeyPatchVersionList);
        writer.WriteArrayStart();
        foreach (Version_Date item in patchVersionList)
        {
            item.WriteJson(writer);
        }
        writer.WriteArrayEnd();
        writer.WriteObjectEnd();
        return writer.ToString();
    }
}

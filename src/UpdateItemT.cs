/// <summary>How a pending version is brought in: a whole build, or a patch on the version before.</summary>
public enum UpdateItemT
{
    AllInOne,
    DataPatch
}

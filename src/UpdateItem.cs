/// <summary>One step of the launcher's update: which archive, and the version it brings.</summary>
public class UpdateItem
{
    public UpdateItemT updateItemType;
    public Version_Date versionDate;
}

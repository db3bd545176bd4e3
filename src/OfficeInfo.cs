public class OfficeInfo
{
    // the offices of the group; their names are the keys of Task.Settings
    public enum IDs
    {
        TELBELIA,
        AH,
        PSS,
        Logistik,
        FOOD,
        Gstation,
        HDM_AH
    }
}

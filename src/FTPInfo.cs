/*
 * Holds one shared, process-wide, mutable list of PipeInfo records.
 */
using System.Collections.Generic;
using System.Windows.Forms;

public class FTPInfo
{
    public static List<PipeInfo> Records = new List<PipeInfo>();   
}

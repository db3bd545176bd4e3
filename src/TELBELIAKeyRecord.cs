/*
 * A mutable record for one key: its version, name, title, modification time, receivers, from and
 * to values, and an attached Task. Every field is reached through a plain get/set property. Title
 * is the only property that computes a value.
 */
using System;

public class KeyRecord
{
    uint version_ = 0;
    string keyname_ = null, title_ = null;
    DTime modified_ = null;
    string[] receivers_ = new string[0];
    /// <summary>
    /// LastCheck starts at the time the object is constructed, not at a zero date.
    /// </summary>
    DateTime lastcheck_ = DateTime.Now;
    string from_ = "", to_ = "";
    public Task Task = null;

    public uint Version 
    { 
        get { return version_; }
        set { version_ = value; }
    }
    
    public DateTime LastCheck
    {
        get { return lastcheck_; }
        set { lastcheck_ = value; }
    }

    public string KeyName
    {
        get { return keyname_; }
        set { keyname_ = value; }
    }

    public DTime Modified
    {
        get { return modified_; }
        set { modified_ = value; }
    }

    public string Title
    {
        // Falls back to KeyName while no title is set, so assigning null restores that fallback.
        get { return title_ == null ? keyname_ : title_; }
        set { title_ = value; }
    }

    public string[] Receivers
    {
        get { return receivers_; }
        set { receivers_ = value; }
    }
    
    public string To
    {
        get { return to_; }
        set { to_ = value; }
    }
 
    public string From
    {
        get { return from_; }
        set { from_ = value; }
    }   
}

namespace dotnetCoreApp.Models;

/// <summary>A company row of the PostgreSQL table company, shown on the employee forms.</summary>
public class Company
{
    public int id { get; set; }
    public string name { get; set; }
    public string address { get; set; }
}

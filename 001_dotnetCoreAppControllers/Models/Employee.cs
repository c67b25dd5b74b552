namespace dotnetCoreApp.Models;

/// <summary>An employee row of the PostgreSQL table employee; the fields are the ones the forms post.</summary>
public class Employee
{
    public int id { get; set; }
    public string name { get; set; }
    public int age { get; set; }
    public string address { get; set; }
    public double Salary { get; set; }
}

using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace dotnetCoreApp.Models;

/// <summary>
/// A product of any of the product back ends. The id is text so that one class holds both the
/// numeric ids of the SQL tables and MongoDB's ObjectId, which is how the id is stored there.
/// </summary>
public class Product
{
    [BsonId]
    [BsonRepresentation(BsonType.ObjectId)]
    public string id { get; set; }
    public string title { get; set; }
    public string name { get; set; }
    public string description { get; set; }
    public double price { get; set; }
    public string imgpath { get; set; }
}

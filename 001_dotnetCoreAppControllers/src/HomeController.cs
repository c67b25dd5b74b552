/*
 * Serves an MVC site whose actions read and write employees and companies on PostgreSQL and
 * products on MySQL, MongoDB, Oracle and SQL Server, and probes connections to those stores and to
 * Redis. Each action that touches a database gets its own connection or client from a private
 * helper, which reads a named connection string from configuration and, for the SQL stores, opens
 * the connection before returning it; the using declaration disposes it when the action ends.
 * Write actions bind their form fields as named parameters through addParameter, then redirect to
 * the list page of the same store, and that page reloads its rows through readProducts or
 * readEmployees. Update pages load one row by id and render it, or answer 404 when no row matches.
 * The only state kept across calls is the injected configuration.
 */
using System;
using System.Collections;
using System.Data;
using Microsoft.AspNetCore.Mvc;
using dotnetCoreApp.Models;
using MongoDB.Bson;
using System.Net.Http.Headers;
using Microsoft.Data.SqlClient;
using MongoDB.Driver;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using StackExchange.Redis;


namespace dotnetCoreApp.Controllers;

public class HomeController : Controller
{
    /// <summary>
    /// Column order matters: readProducts reads these columns by position 0 to 5, so a reordered
    /// list would fill the wrong fields.
    /// </summary>
    private const string productSelect = "SELECT id, title, name, description, price, imgpath FROM products";
    private const string employeeSelect = "SELECT id, name, age, address, salary FROM employee";

    /// <summary>
    /// Read on every call by the connection helpers, so each request sees the connection strings as
    /// configuration holds them then.
    /// </summary>
    private readonly IConfiguration _configuration;

    /// <summary>
    /// Employees and companies live on PostgreSQL, products on MySQL, MongoDB, Oracle and SQL Server;
    /// appsettings.json names each server under ConnectionStrings.
    /// </summary>
    public HomeController(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// These probe actions are public and return void, so each is routable; an empty response means
    /// the connection opened, and a failure to open surfaces as an exception.
    /// </summary>
    public void connectToPgsql()
    {
        using var connection = pgsql();
        connection.Close();
    }

    [HttpGet]
    public void connectToMysql()
    {
        using var connection = mysql();
        connection.Close();
    }
    /// <summary>
    /// The ping forces a round trip to the server, because creating the client alone does not prove
    /// the server can be reached.
    /// </summary>
    public void connectToMongo()
    {
        using var client = mongoClient();
        client.GetDatabase("admin").RunCommand<BsonDocument>(new BsonDocument("ping", 1));
    }
    public void connectToOracle()
    {
        using var connection = oracle();
        connection.Close();
    }

    /// <summary>
    /// Connects with the Redis connection string directly, not through a helper, and closes the
    /// multiplexer straight after connecting.
    /// </summary>
    public void connectToRedis()
    {
        using var redis = ConnectionMultiplexer.Connect(_configuration.GetConnectionString("Redis"));
        redis.Close();
    }

    public void connectToMssql()
    {
        using var connection = sqlServer();
        connection.Close();
    }

    /// <summary>
    /// Creates the company table when it is absent and inserts the sample companies; a company
    /// already stored under the same id is left as it is, so calling this again adds nothing.
    /// </summary>
    public void CreateANDInsertCompanyData() {
        using var connection = pgsql();
        // The table is created before the inserts so that they have a table to write to, even on a
        // fresh database.
        using (var create = new NpgsqlCommand("CREATE TABLE IF NOT EXISTS company (id integer PRIMARY KEY, name varchar(100) NOT NULL, address varchar(200))", connection))
        {
            create.ExecuteNonQuery();
        }
        (int id, string name, string address)[] companies = { (1, "Acme Corporation", "New York"), (2, "Globex", "London"), (3, "Initech", "Austin") };
        foreach (var company in companies)
        {
            // A new command is built for each company because parameters accumulate on a command;
            // reusing one would add a second set of @id, @name and @address on the next pass.
            using var insert = new NpgsqlCommand("INSERT INTO company (id, name, address) VALUES (@id, @name, @address) ON CONFLICT (id) DO NOTHING", connection);
            addParameter(insert, "@id", company.id);
            addParameter(insert, "@name", company.name);
            addParameter(insert, "@address", company.address);
            insert.ExecuteNonQuery();
        }
    }
    /// <summary>
    /// The id must match exactly one employee for a row to go; an id that matches none deletes
    /// nothing and still redirects home.
    /// </summary>
    public RedirectResult DeleteEmployeDetails(int id)
    {
        using var connection = pgsql();
        using var command = new NpgsqlCommand("DELETE FROM employee WHERE id = @id", connection);
        addParameter(command, "@id", id);
        command.ExecuteNonQuery();
        return Redirect("/");
    }

    /// <summary>
    /// Returns the companies of the PostgreSQL table company as an ArrayList; with none stored,
    /// views reading ViewBag.company see a list with no entries, not
    /// null.
    /// </summary>
    public object getCompanyData()
    {
        // The list is created before the query, so an empty table still returns an empty list
        // rather than null.
        ArrayList companyList = new ArrayList();
        using var connection = pgsql();
        using var command = new NpgsqlCommand("SELECT id, name, address FROM company ORDER BY id", connection);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A NULL address comes back from GetValue as DBNull, and "as string" turns that into
            // null; name uses GetString because the table declares it NOT NULL.
            companyList.Add(new Company { id = reader.GetInt32(0), name = reader.GetString(1), address = reader.GetValue(2) as string });
        }
        return companyList;
    }

    private Object getEmployeeData()
    {
        using var connection = pgsql();
        // The ORDER BY is appended to the shared select so the home page lists employees by
        // ascending id.
        using var command = new NpgsqlCommand(employeeSelect + " ORDER BY id", connection);
        using var reader = command.ExecuteReader();
        return readEmployees(reader);
    }

    [HttpPost]
    [ActionName("Add")]
    public RedirectResult PostAdd(int id, String name, int age, string address, double Salary)
    {
        using var connection = pgsql();
        using var command = new NpgsqlCommand("INSERT INTO employee (id, name, age, address, salary) VALUES (@id, @name, @age, @address, @salary)", connection);
        addParameter(command, "@id", id);
        addParameter(command, "@name", name);
        addParameter(command, "@age", age);
        addParameter(command, "@address", address);
        addParameter(command, "@salary", Salary);
        command.ExecuteNonQuery();
        return Redirect("/");
    }

    /// <summary>
    /// Unlike PostAdd, age binds here as a string, so non-numeric input reaches this action instead
    /// of failing int binding.
    /// An age that is not a number leaves the stored age as it is.
    /// </summary>
    [HttpPost]
    [ActionName("Update")]
    public RedirectResult PostUpdate(int id, string name, string address, string age, double Salary)
    {
        using var connection = pgsql();
        // COALESCE(@age, age) keeps the stored age when @age is NULL, so only a parsed age
        // overwrites it.
        using var command = new NpgsqlCommand("UPDATE employee SET name = @name, address = @address, age = COALESCE(@age, age), salary = @salary WHERE id = @id", connection);
        addParameter(command, "@id", id);
        addParameter(command, "@name", name);
        addParameter(command, "@address", address);
        // TryParse decides the value: "42" binds as 42, while "forty" or an empty field binds as
        // null, which addParameter sends as NULL.
        addParameter(command, "@age", int.TryParse(age, out int years) ? years : null);
        addParameter(command, "@salary", Salary);
        command.ExecuteNonQuery();
        return Redirect("/");
    }

    public IActionResult UpdateEmployeeDetails(int id)
    {
          // The company list is loaded first on its own connection, which is disposed before the
          // employee query opens another.
          ViewBag.company = getCompanyData();
        using var connection = pgsql();
        using var command = new NpgsqlCommand(employeeSelect + " WHERE id = @id", connection);
        addParameter(command, "@id", id);
        using var reader = command.ExecuteReader();
        // The WHERE on id leaves at most one row; with none, FirstOrDefault yields null and the
        // action answers 404 instead of rendering an empty form.
        Employee employee = readEmployees(reader).Cast<Employee>().FirstOrDefault();
        if (employee == null) return NotFound();
        return View(employee);
    }

    public IActionResult AddEmployee() {
        ViewBag.company = getCompanyData();
        return View();
    }

    public  void customFunction()
    {

    }

    public  void customFunction1(int a)
    {

    }

    public  void customFunction2(int a, int b)
    {

    }

    /// <summary>
    /// The view receives the ArrayList of Employee objects read in id order.
    /// </summary>
    public IActionResult Index()
    {
        return View(getEmployeeData());
    }

        public IActionResult Contact()
    {
        return View();
    }

    /// <summary>
    /// Differs from connectToMysql only in letter case; both are public and so both are routable
    /// actions.
    /// Routing ignores case, so the verbs keep them apart: GET runs connectToMysql, POST this one.
    /// </summary>
    [HttpPost]
    public void ConnectToMysql()
    {
        connectToMysql();
    }

    public IActionResult About()
    {
        return View();
    }

    public IActionResult Privacy()
    {
        return View();
    }

    /// <summary>
    /// These settings send headers telling clients and proxies not to store the error page, so a
    /// later request never gets a stale copy.
    /// </summary>
    [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
    public IActionResult Error()
    {
        return View();
    }


    [HttpPost]
    [ActionName("AddProduct")]
    public RedirectResult PostAddProduct(string title, string name, string description, double price, string imgpath)
    {
        using var connection = mysql();
        using var command = new MySqlCommand("INSERT INTO products (title, name, description, price, imgpath) VALUES (@title, @name, @description, @price, @imgpath)", connection);
        // The id is not among the inserted columns, so the table's own default for it supplies the
        // value.
        addProductParameters(command, "@", title, name, description, price, imgpath);
        command.ExecuteNonQuery();
        return Redirect("/Home/products");
    }

    [HttpPost]
    [ActionName("UpdateProduct")]
    public RedirectResult PostUpdateProduct(int id, string title, string name, string description, double price, string imgpath)
    {
        using var connection = mysql();
        using var command = new MySqlCommand("UPDATE products SET title = @title, name = @name, description = @description, price = @price, imgpath = @imgpath WHERE id = @id", connection);
        addProductParameters(command, "@", title, name, description, price, imgpath);
        // The id parameter is added after the shared ones; with the "@" names MySqlConnector
        // matches each by name, so the order does not matter.
        addParameter(command, "@id", id);
        command.ExecuteNonQuery();
        return Redirect("/Home/products");
    }

    public IActionResult UpdateProductDetails(int id)
    {
        using var connection = mysql();
        using var command = new MySqlCommand(productSelect + " WHERE id = @id", connection);
        addParameter(command, "@id", id);
        using var reader = command.ExecuteReader();
        return productView(reader);
    }
    public IActionResult AddProduct()
    {
        return View();
    }

    public RedirectResult DeleteProduct(int id)
    {
        using var connection = mysql();
        using var command = new MySqlCommand("DELETE FROM products WHERE id = @id", connection);
        addParameter(command, "@id", id);
        command.ExecuteNonQuery();
        return Redirect("/Home/products");
    }

    public void test()
    {

    }

    public Object getProductDetails()
    {
        using var connection = mysql();
        using var command = new MySqlCommand(productSelect + " ORDER BY id", connection);
        using var reader = command.ExecuteReader();
        ArrayList productList = readProducts(reader);
        return productList;
    }

    public IActionResult products()
    {
      
        return View(getProductDetails());
    }

    /* START: mongodb pages and api routes */

    [HttpPost]
    [ActionName("AddProductMongo")]
    public RedirectResult PostAddProductMongo(string id, string title, string name, string description, double price, string imgpath)
    {
        using var client = mongoClient();
        // An id that parses as an ObjectId is kept; any other, such as "abc" or an empty field, is
        // replaced by a newly generated one, so every stored product has an ObjectId string as its
        // id.
        ObjectId objectId = ObjectId.TryParse(id, out ObjectId given) ? given : ObjectId.GenerateNewId();
        Product product = new Product { id = objectId.ToString(), title = title, name = name, description = description, price = price, imgpath = imgpath };
        mongoProducts(client).InsertOneAsync(product).GetAwaiter().GetResult();

        return Redirect("/Home/products_mongo");
    }

    [HttpPost]
    [ActionName("UpdateProductMongo")]
    public RedirectResult PostUpdateProductMongo(string id, string title, string name, string description, double price, string imgpath)
    {
        using var client = mongoClient();
        // ObjectId.Parse throws on an id that is not a valid ObjectId. The round trip through
        // ToString gives the same lowercase hex form that the add action stores, so an id typed in
        // upper case still matches.
        Product product = new Product { id = ObjectId.Parse(id).ToString(), title = title, name = name, description = description, price = price, imgpath = imgpath };
        // ReplaceOne swaps the whole document for the one matching the id and inserts nothing when
        // none matches, so fields missing from the form are lost from the stored product.
        mongoProducts(client).ReplaceOne(p => p.id == product.id, product);

        return Redirect("/Home/products_mongo");
    }

    public IActionResult UpdateProductDetailsMongo(string id)
    {
        using var client = mongoClient();
        // The same Parse and ToString step makes the lookup match the stored form of the id; with
        // no match, FirstOrDefault yields null and the action answers 404.
        Product product = mongoProducts(client).Find(p => p.id == ObjectId.Parse(id).ToString()).FirstOrDefault();
        if (product == null) return NotFound();
        return View(product);
    }

    public IActionResult AddProductMongo()
    {
        return View();
    }

    public RedirectResult DeleteProductMongo(string id)
    {
        using var client = mongoClient();
        // The asynchronous delete is waited on before the redirect, so the list page loads after
        // the document is gone.
        mongoProducts(client).DeleteOneAsync(p => p.id == ObjectId.Parse(id).ToString()).GetAwaiter().GetResult();
        return Redirect("/Home/products_mongo");
    }

    public Object getProductDetailsMongo()
    {

        ArrayList productList = new ArrayList();
        using var client = mongoClient();
        // The empty filter matches every document, and AddRange copies the results into an
        // ArrayList so that views get the same list type as the SQL stores give.
        productList.AddRange(mongoProducts(client).Find(FilterDefinition<Product>.Empty).ToList());
        return productList;
    }

    public IActionResult products_mongo()
    {
        return View(getProductDetailsMongo());
    }
    /* END: mongodb pages and api routes */

    /* START: Oracle pages and api routes */
    public IActionResult UpdateProductDetailsOracle(string id)
    {
        using var connection = oracle();
        // BindByName makes the Oracle driver match parameters to the :name markers by name instead
        // of by the order they were added.
        using var command = new OracleCommand(productSelect + " WHERE id = :id", connection) { BindByName = true };
        // int.Parse throws on a non-numeric id, so such a request fails before any query runs.
        addParameter(command, "id", int.Parse(id));
        using var reader = command.ExecuteReader();
        return productView(reader);
    }

    public Object getProductDetailsOracle()
    {
        using var connection = oracle();
        using var command = new OracleCommand(productSelect + " ORDER BY id", connection);
        using var reader = command.ExecuteReader();
        ArrayList productList = readProducts(reader);
        return productList;
    }

    /// <summary>
    /// Price binds here as an int and widens to double when passed to addProductParameters, so 12
    /// is sent as 12.0.
    /// </summary>
    [HttpPost]
    [ActionName("UpdateProductOracle")]
    public RedirectResult PostUpdateProductOracle(int id, string title, string name, string description, int price, string imgpath)
    {
        using var connection = oracle();
        using var command = new OracleCommand("UPDATE products SET title = :title, name = :name, description = :description, price = :price, imgpath = :imgpath WHERE id = :id", connection) { BindByName = true };
        addProductParameters(command, "", title, name, description, price, imgpath);
        addParameter(command, "id", id);
        command.ExecuteNonQuery();

        return Redirect("/Home/products_oracle");
    }

    /// <summary>
    /// The id binds as a string on this add, but the Oracle update and delete take an int id.
    /// An id that is not a number goes as NULL, which the table's identity column numbers.
    /// </summary>
    [HttpPost]
    [ActionName("AddProductOracle")]
    public RedirectResult PostAddProductOracle(string id, string title, string name, string description, double price, string imgpath)
    {
        using var connection = oracle();
        using var command = new OracleCommand("INSERT INTO products (id, title, name, description, price, imgpath) VALUES (:id, :title, :name, :description, :price, :imgpath)", connection) { BindByName = true };
        // "7" binds as 7, while "" or "x" binds as NULL through addParameter.
        addParameter(command, "id", int.TryParse(id, out int number) ? number : null);
        addProductParameters(command, "", title, name, description, price, imgpath);
        command.ExecuteNonQuery();

        return Redirect("/Home/products_oracle");
    }

    public RedirectResult DeleteProductOracle(int id)
    {
        using var connection = oracle();
        // BindByName is not set, so binding goes by position, which works because the statement
        // has one parameter.
        using var command = new OracleCommand("DELETE FROM products WHERE id = :id", connection);
        addParameter(command, "id", id);
        command.ExecuteNonQuery();
        return Redirect("/Home/products_oracle");
    }

    public IActionResult AddProductOracle()
    {
        return View();
    }

    public IActionResult products_oracle()
    {
        
        return View(getProductDetailsOracle());
    }
    /* END: Oracle pages and api routes */

    public IActionResult redis()
    {
       return View();
    }

    public IActionResult rabbitMQ()
    {
           return View();
    }

    public Object getProductDetailsMSSQL()
    {
        using var connection = sqlServer();
        using var command = new SqlCommand(productSelect + " ORDER BY id", connection);
        using var reader = command.ExecuteReader();
        ArrayList productList = readProducts(reader);
        return productList;
    }

    public IActionResult mssql()
    {
        return View(getProductDetailsMSSQL());
    }

    public IActionResult AddProductSQL()
    {
        return View();
    }

    [HttpPost]
    [ActionName("AddProductSQL")]
    public RedirectResult PostAddProductSQL(string title, string name, string description, double price, string imgpath)
    {
        using var connection = sqlServer();
        using var command = new SqlCommand("INSERT INTO products (title, name, description, price, imgpath) VALUES (@title, @name, @description, @price, @imgpath)", connection);
        addProductParameters(command, "@", title, name, description, price, imgpath);
        command.ExecuteNonQuery();

        return Redirect("/Home/mssql");
    }

         [HttpPost]
    [ActionName("UpdateProductSQL")]
    public RedirectResult PostUpdateProductSQL(int id, string title, string name, string description, double price, string imgpath)
    {
        using var connection = sqlServer();
        using var command = new SqlCommand("UPDATE products SET title = @title, name = @name, description = @description, price = @price, imgpath = @imgpath WHERE id = @id", connection);
        addProductParameters(command, "@", title, name, description, price, imgpath);
        addParameter(command, "@id", id);
        command.ExecuteNonQuery();

        return Redirect("/Home/mssql");
    }

    public IActionResult UpdateProductDetailsSQL(int id)
    {
        using var connection = sqlServer();
        using var command = new SqlCommand(productSelect + " WHERE id = @id", connection);
        addParameter(command, "@id", id);
        using var reader = command.ExecuteReader();
        return productView(reader);
    }

    public RedirectResult DeleteProductSQL(int id)
    {
        using var connection = sqlServer();
        using var command = new SqlCommand("DELETE FROM products WHERE id = @id", connection);
        addParameter(command, "@id", id);
        command.ExecuteNonQuery();
        return Redirect("/Home/mssql");
    }

    /* The open connections and the reading of rows that the actions above share. */

    private NpgsqlConnection pgsql()
    {
        // The connection is opened before it is returned, so callers run commands on it at once
        // and dispose it with a using declaration.
        var connection = new NpgsqlConnection(_configuration.GetConnectionString("Postgres"));
        connection.Open();
        return connection;
    }

    private MySqlConnection mysql()
    {
        var connection = new MySqlConnection(_configuration.GetConnectionString("MySql"));
        connection.Open();
        return connection;
    }

    private OracleConnection oracle()
    {
        var connection = new OracleConnection(_configuration.GetConnectionString("Oracle"));
        connection.Open();
        return connection;
    }

    private SqlConnection sqlServer()
    {
        var connection = new SqlConnection(_configuration.GetConnectionString("SqlServer"));
        connection.Open();
        return connection;
    }

    private MongoClient mongoClient()
    {
        // No connection is opened here; the client is built from the settings parsed out of the
        // connection string.
        return new MongoClient(MongoClientSettings.FromConnectionString(_configuration.GetConnectionString("Mongo")));
    }

    /// <summary>The products collection of the database that the Mongo connection string names.</summary>
    private IMongoCollection<Product> mongoProducts(MongoClient client)
    {
        // When the connection string names no database, the fixed fallback name is used, so add,
        // list, update and delete all reach the same collection.
        string database = MongoUrl.Create(_configuration.GetConnectionString("Mongo")).DatabaseName ?? "dotnetcoreapp";
        return client.GetDatabase(database).GetCollection<Product>("products");
    }

    /// <summary>Adds a value as a named parameter; a null goes to the database as NULL.</summary>
    private static void addParameter(IDbCommand command, string name, object value)
    {
        IDbDataParameter parameter = command.CreateParameter();
        parameter.ParameterName = name;
        // C# null becomes DBNull.Value, which ADO.NET providers send as SQL NULL; a null value
        // left unconverted would not be sent as NULL.
        parameter.Value = value ?? DBNull.Value;
        command.Parameters.Add(parameter);
    }

    /// <summary>The product form's fields as parameters; marker is how the driver's SQL names one ("@" or "" for Oracle's ":").</summary>
    private static void addProductParameters(IDbCommand command, string marker, string title, string name, string description, double price, string imgpath)
    {
        addParameter(command, marker + "title", title);
        addParameter(command, marker + "name", name);
        addParameter(command, marker + "description", description);
        addParameter(command, marker + "price", price);
        addParameter(command, marker + "imgpath", imgpath);
    }

    /// <summary>Reads rows of employeeSelect.</summary>
    private static ArrayList readEmployees(IDataReader reader)
    {
        ArrayList employeeList = new ArrayList();
        while (reader.Read())
        {
            // A NULL age or salary reads as 0, and a NULL name or address as null, so a sparse row
            // still yields an Employee and does not throw.
            employeeList.Add(new Employee { id = reader.GetInt32(0), name = reader.GetValue(1) as string, age = reader.IsDBNull(2) ? 0 : reader.GetInt32(2), address = reader.GetValue(3) as string, Salary = reader.IsDBNull(4) ? 0 : reader.GetDouble(4) });
        }
        return employeeList;
    }

    /// <summary>Reads rows of productSelect; the id becomes text, the price a double.</summary>
    private static ArrayList readProducts(IDataReader reader)
    {
        ArrayList productList = new ArrayList();
        while (reader.Read())
        {
            productList.Add(new Product { id = reader.GetValue(0).ToString(), title = reader.GetValue(1) as string, name = reader.GetValue(2) as string, description = reader.GetValue(3) as string, price = reader.IsDBNull(4) ? 0 : Convert.ToDouble(reader.GetValue(4)), imgpath = reader.GetValue(5) as string });
        }
        return productList;
    }

    /// <summary>The update page of the one product the reader holds, or 404 when it holds none.</summary>
    private IActionResult productView(IDataReader reader)
    {
        // Used after a query filtered on one id, so the first row read is the product being
        // edited.
        Product product = readProducts(reader).Cast<Product>().FirstOrDefault();
        if (product == null) return NotFound();
        return View(product);
    }
}

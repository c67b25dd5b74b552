/*
 * End-to-end tests that drive the sample app in memory through WebApplicationFactory and check its
 * pages by status and HTML text. Every request goes through one HttpClient that does not follow
 * redirects, so Redirects can check the 302 and its Location before Page reads the target list.
 * Names carry a fresh GUID, so rows left by other runs or tests in the same databases cannot make
 * a Contains or DoesNotContain pass or fail by chance. The product theory reads each new row's id
 * from a JSON endpoint, because the id is assigned by the back end rather than posted.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Tests;

/// <summary>
/// The sample app as it is started, against the real PostgreSQL, MariaDB and Redis servers that
/// .ci/run starts and 001_dotnetCoreAppControllers/db/setup.sh fills with the app's tables, and
/// the MongoDB and SQL Server stand-ins of stubs/ that it starts beside them.
/// </summary>
public class AppTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly HttpClient client;

    public AppTests(WebApplicationFactory<Program> factory)
    {
        // Redirects are not followed, so a post's 302 reaches the test instead of the page it
        // points to.
        client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
    }

    private async Task<string> Page(string url)
    {
        HttpResponseMessage response = await client.GetAsync(url);
        // Every page read asserts 200 first, so an error page or a redirect fails here rather than
        // at a later Contains.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    private async Task Redirects(HttpResponseMessage response, string to)
    {
        // The body is used as the failure message, so a post that renders an error page instead of
        // redirecting shows what went wrong.
        Assert.True(response.StatusCode == HttpStatusCode.Redirect, await response.Content.ReadAsStringAsync());
        // OriginalString keeps a relative Location such as "/" exactly as sent, instead of
        // resolving it against the base address.
        Assert.Equal(to, response.Headers.Location?.OriginalString);
    }

    /// <summary>
    /// Fields go out as application/x-www-form-urlencoded in the given order, as an HTML form would
    /// post them.
    /// </summary>
    private Task<HttpResponseMessage> Post(string url, params (string, string)[] fields) =>
        client.PostAsync(url, new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))));

    [Theory]
    [InlineData("/")]
    [InlineData("/Home/AddEmployee")]
    [InlineData("/Home/products")]
    [InlineData("/Home/AddProduct")]
    [InlineData("/Home/AddProductMongo")]
    [InlineData("/Home/AddProductOracle")]
    [InlineData("/Home/AddProductSQL")]
    [InlineData("/Home/About")]
    [InlineData("/Home/Contact")]
    [InlineData("/Home/Privacy")]
    [InlineData("/Home/Error")]
    [InlineData("/Home/redis")]
    [InlineData("/Home/rabbitMQ")]
    [InlineData("/Home/connectToPgsql")]
    [InlineData("/Home/connectToMysql")]
    [InlineData("/Home/connectToRedis")]
    [InlineData("/Home/connectToMssql")]
    [InlineData("/Home/connectToMongo")]
    public async Task PageAnswers(string url)
    {
        // Only the 200 status is checked; the body is ignored.
        await Page(url);
    }

    [Fact]
    public async Task EmployeeIsAddedUpdatedAndDeletedOnTheIndexList()
    {
        // The id lies between one million and int.MaxValue, so it fits an int column and is
        // unlikely to match an id already present.
        string id = Random.Shared.Next(1_000_000, int.MaxValue).ToString();
        string name = "Ann " + Guid.NewGuid().ToString("N");
        await Redirects(await Post("/Home/Add", ("id", id), ("name", name), ("age", "31"), ("address", "1 Main St"), ("Salary", "4200.5")), "/");
        // The cells must appear adjacent and in this order, and Salary posted as 4200.5 must come
        // back as the same text.
        Assert.Contains($"<td>{id}</td><td>{name}</td><td>31</td><td>1 Main St</td><td>4200.5</td>", await Page("/"));
        Assert.Contains($"value=\"{name}\"", await Page("/Home/UpdateEmployeeDetails/" + id));

        await Redirects(await Post("/Home/Update", ("id", id), ("name", name + " B"), ("address", "2 High St"), ("age", "40"), ("Salary", "5000")), "/");
        Assert.Contains($"<td>{id}</td><td>{name} B</td><td>40</td><td>2 High St</td><td>5000</td>", await Page("/"));

        // Deletion is a GET, and like the posts it must end in a redirect to the index.
        await Redirects(await client.GetAsync("/Home/DeleteEmployeDetails/" + id), "/");
        Assert.DoesNotContain(name, await Page("/"));
    }

    [Fact]
    public async Task CreatedCompaniesShowOnTheAddEmployeePage()
    {
        // Only the status of this call is checked; the companies it creates are then looked for on
        // the add-employee page.
        await Page("/Home/CreateANDInsertCompanyData");
        string page = await Page("/Home/AddEmployee");
        Assert.Contains("Acme Corporation", page);
        Assert.Contains("Globex", page);
        Assert.Contains("Initech", page);
    }

    /// <summary>The product forms of one back end: their actions end in suffix; list and details name its list page and JSON.</summary>
    [Theory]
    [InlineData("", "products", "getProductDetails")]
    [InlineData("SQL", "mssql", "getProductDetailsMSSQL")]
    [InlineData("Mongo", "products_mongo", "getProductDetailsMongo")]
    public async Task ProductIsAddedUpdatedAndDeleted(string suffix, string list, string details)
    {
        // The list page is both the redirect target of every form post and the page checked after
        // each step.
        string page = "/Home/" + list;
        string name = "Mug " + Guid.NewGuid().ToString("N");
        await Redirects(await Post("/Home/AddProduct" + suffix, ("title", "Cups"), ("name", name), ("description", "blue"), ("price", "9.5"), ("imgpath", "/img/mug.png")), page);
        Assert.Contains($"<td>Cups</td><td>{name}</td><td>blue</td><td>9.5</td><td>/img/mug.png</td>", await Page(page));
        // Single fails if the details JSON has no element, or more than one, with this
        // GUID-bearing name; the id is read with GetString, so the JSON must hold it as a string.
        string id = JsonDocument.Parse(await Page("/Home/" + details)).RootElement.EnumerateArray()
            .Single(p => p.GetProperty("name").GetString() == name).GetProperty("id").GetString();
        Assert.Contains($"value=\"{name}\"", await Page("/Home/UpdateProductDetails" + suffix + "/" + id));

        await Redirects(await Post("/Home/UpdateProduct" + suffix, ("id", id), ("title", "Cups"), ("name", name + " B"), ("description", "red"), ("price", "12.25"), ("imgpath", "/img/red.png")), page);
        Assert.Contains($"<td>{id}</td><td>Cups</td><td>{name} B</td><td>red</td><td>12.25</td><td>/img/red.png</td>", await Page(page));

        // Deletion goes by GET with the suffix, and must redirect back to the same list.
        await Redirects(await client.GetAsync("/Home/DeleteProduct" + suffix + "/" + id), page);
        Assert.DoesNotContain(name, await Page(page));
    }
}

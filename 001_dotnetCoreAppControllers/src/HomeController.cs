using System;
using System.Collections;
using Microsoft.AspNetCore.Mvc;
using dotnetCoreApp.Models;
using MongoDB.Bson;
using System.Net.Http.Headers;


namespace dotnetCoreApp.Controllers;

public class HomeController : Controller
{
    public void connectToPgsql()
    {
    }

    public void connectToMysql()
    {
    }
    public void connectToMongo()
    {
    }
    public void connectToOracle()
    {
    }

    public void connectToRedis()
    {

    }

    public void connectToMssql()
    {
    }

    public void CreateANDInsertCompanyData() {

    }
    /// <summary>
    /// Every delete, add and update here ends in a redirect, so a browser refresh re-issues a GET
    /// to the list page instead of resubmitting the form.
    /// </summary>
    public RedirectResult DeleteEmployeDetails(int id)
    {
        return Redirect("/");
    }

    /// <summary>
    /// Returns an empty ArrayList; views reading ViewBag.company see a list with no entries, not
    /// null.
    /// </summary>
    public object getCompanyData()
    {
        ArrayList companyList = new ArrayList();
        return companyList;
    }

    /// <summary>
    /// ActionName maps this POST to "Add", sharing the URL with the GET action of that name if one
    /// exists; the verb attribute decides which runs.
    /// </summary>
    [HttpPost]
    [ActionName("Add")]
    public RedirectResult PostAdd(int id, String name, int age, string address, double Salary)
    {
        return Redirect("/");
    }

    /// <summary>
    /// Unlike PostAdd, age binds here as a string, so non-numeric input reaches this action instead
    /// of failing int binding.
    /// </summary>
    [HttpPost]
    [ActionName("Update")]
    public RedirectResult PostUpdate(int id, string name, string address, string age, double Salary)
    {
        return Redirect("/");
    }

    /// <summary>
    /// ViewBag.company is filled before rendering so the view can list companies for selection.
    /// </summary>
    public IActionResult UpdateEmployeeDetails(int id)
    {
          ViewBag.company = getCompanyData();
        return View();
    }

    public IActionResult AddEmployee() {
        ViewBag.company = getCompanyData();
        return View();
    }

    /// <summary>
    /// Public methods on a Controller are exposed as actions unless marked NonAction.
    /// </summary>
    public  void customFunction()
    {

    }

    public  void customFunction1(int a)
    {

    }

    public  void customFunction2(int a, int b)
    {

    }

    public IActionResult Index()
    {
        return View();
    }

        public IActionResult Contact()
    {
        return View();
    }

    /// <summary>
    /// Differs from connectToMysql only in letter case; both are public and so both are routable
    /// actions.
    /// </summary>
    public void ConnectToMysql()
    {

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
    /// NoStore with location None keeps browsers and proxies from caching error pages, so a
    /// transient failure is not replayed to later requests.
    /// </summary>
    [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
    public IActionResult Error()
    {
        return View();
    }


    /// <summary>
    /// Product actions redirect to the product list for their own back end; keep each target path
    /// in step with its list action name.
    /// </summary>
    [HttpPost]
    [ActionName("AddProduct")]
    public RedirectResult PostAddProduct(string title, string name, string description, double price, string imgpath)
    {
        return Redirect("/Home/products");
    }

    [HttpPost]
    [ActionName("UpdateProduct")]
    public RedirectResult PostUpdateProduct(int id, string title, string name, string description, double price, string imgpath)
    {
        return Redirect("/Home/products");
    }

    public IActionResult UpdateProductDetails(int id)
    {
        
        return View();
    }
    public IActionResult AddProduct()
    {
        return View();
    }

    public RedirectResult DeleteProduct(int id)
    {
        return Redirect("/Home/products");
    }

    public void test()
    {

    }

    public Object getProductDetails()
    {
        ArrayList productList = new ArrayList();
        return productList;
    }

    public IActionResult products()
    {
      
        return View();
    }

    /* START: mongodb pages and api routes */

    [HttpPost]
    [ActionName("AddProductMongo")]
    public RedirectResult PostAddProductMongo(string id, string title, string name, string description, double price, string imgpath)
    {

        return Redirect("/Home/products_mongo");
    }

    [HttpPost]
    [ActionName("UpdateProductMongo")]
    public RedirectResult PostUpdateProductMongo(string id, string title, string name, string description, double price, string imgpath)
    {

        return Redirect("/Home/products_mongo");
    }

    public IActionResult UpdateProductDetailsMongo(string id)
    {

        return View();
    }

    public IActionResult AddProductMongo()
    {
        return View();
    }

    public RedirectResult DeleteProductMongo(string id)
    {
        return Redirect("/Home/products_mongo");
    }

    public Object getProductDetailsMongo()
    {

        ArrayList productList = new ArrayList();

        return productList;
    }

    public IActionResult products_mongo()
    {
        return View();
    }
    /* END: mongodb pages and api routes */

    /* START: Oracle pages and api routes */
    public IActionResult UpdateProductDetailsOracle(string id)
    {

        return View();
    }

    public Object getProductDetailsOracle()
    {

        ArrayList productList = new ArrayList();
        return productList;
    }

    /// <summary>
    /// Price binds as int here, while the other product posts use double; a decimal price fails
    /// binding and falls back to zero.
    /// </summary>
    [HttpPost]
    [ActionName("UpdateProductOracle")]
    public RedirectResult PostUpdateProductOracle(int id, string title, string name, string description, int price, string imgpath)
    {

        return Redirect("/Home/products_oracle");
    }

    /// <summary>
    /// The id binds as a string on this add, but the Oracle update and delete take an int id.
    /// </summary>
    [HttpPost]
    [ActionName("AddProductOracle")]
    public RedirectResult PostAddProductOracle(string id, string title, string name, string description, double price, string imgpath)
    {

        return Redirect("/Home/products_oracle");
    }

    public RedirectResult DeleteProductOracle(int id)
    {
        return Redirect("/Home/products_oracle");
    }

    public IActionResult AddProductOracle()
    {
        return View();
    }

    public IActionResult products_oracle()
    {
        
        return View();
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
        ArrayList productList = new ArrayList();
        return productList;
    }

    public IActionResult mssql()
    {
        return View();
    }

    public IActionResult AddProductSQL()
    {
        return View();
    }

    [HttpPost]
    [ActionName("AddProductSQL")]
    public RedirectResult PostAddProductSQL(string title, string name, string description, double price, string imgpath)
    {

        return Redirect("/Home/mssql");
    }

         [HttpPost]
    [ActionName("UpdateProductSQL")]
    public RedirectResult PostUpdateProductSQL(int id, string title, string name, string description, double price, string imgpath)
    {

        return Redirect("/Home/mssql");
    }

    public IActionResult UpdateProductDetailsSQL(int id)
    {
        return View();
    }

    public RedirectResult DeleteProductSQL(int id)
    {
        return Redirect("/Home/mssql");
    }
}

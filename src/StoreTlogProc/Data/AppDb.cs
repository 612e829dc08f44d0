/*
 * Minimal access to the App database. AppDb hands one caller-owned connection to a product table
 * and a product-type table, and each of these runs one parameterized query per call. Dispose does
 * nothing, so the caller still closes the connection.
 */
using System;
using System.Data.SqlClient;

namespace CydeRex.Data
{
    public class Product
    {
        public string Upc;
        public short? DepartmentId;
    }
}

namespace CydeRex.Data.AppDb
{
    public class AppDb : IDisposable
    {
        public ProductTable Product { get; private set; }
        public ProductTypeTable ProductType { get; private set; }

        public AppDb(SqlConnection cn, string appName)
        {
            Product = new ProductTable { Connection = cn };
            ProductType = new ProductTypeTable { Connection = cn };
        }

        public void Dispose() { }
    }

    public class ProductTable
    {
        public SqlConnection Connection;

        public Product Get(string upc)
        {
            var cmd = new SqlCommand("select upc, departmentid from product where upc = @upc", Connection);
            cmd.Parameters.AddWithValue("@upc", upc);
            using (var r = cmd.ExecuteReader())
            {
                if (!r.Read()) return null;
                // Only the first matching row is read. No row gives null, and a NULL department
                // gives a null DepartmentId. GetInt16 requires the column to be a smallint.
                return new Product { Upc = r.GetString(0), DepartmentId = r.IsDBNull(1) ? (short?)null : r.GetInt16(1) };
            }
        }
    }

    public class ProductTypeTable
    {
        public SqlConnection Connection;

        public bool IncludeInSales(string code)
        {
            var cmd = new SqlCommand("select include_in_sales from product_type where product_type = @code", Connection);
            cmd.Parameters.AddWithValue("@code", code);
            // ExecuteScalar gives null when there is no row and DBNull for a NULL value; both,
            // like any value that is not a bool, count as false.
            return cmd.ExecuteScalar() is bool b && b;
        }
    }
}

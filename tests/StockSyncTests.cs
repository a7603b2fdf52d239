using System;
using System.Diagnostics;
using System.IO;
using System.Data.SqlClient;
using System.Linq;
using MySql.Data.MySqlClient;
using Xunit;

// Runs the built program, as its users do, against MariaDB (setup-db.sh) and the SQL Server stand-in.
public class StockSyncTests : IDisposable
{
    const string Shop = "server=127.0.0.1;port=3306;uid=tienda;pwd=tienda;database=tienda";
    /// <summary>
    /// Gives the staging table as "sku=cantidad" pairs sorted by sku, for example "BU1032=5
    /// PC1035=0", or null when the table is empty.
    /// </summary>
    const string Staged = "SELECT GROUP_CONCAT(CONCAT(sku, '=', cantidad) ORDER BY sku SEPARATOR ' ') FROM actualiza_inventario";
    /// <summary>
    /// Each product appears as id:stock_quantity:stock_status:_stock meta:_stock_status meta, so
    /// one term such as "12:0:outofstock:0:outofstock" checks that the lookup table and both
    /// postmeta rows agree.
    /// </summary>
    const string Products = "SELECT GROUP_CONCAT(CONCAT_WS(':', l.product_id, l.stock_quantity, l.stock_status, s.meta_value, t.meta_value) " +
        "ORDER BY l.product_id SEPARATOR ' ') FROM wp_wc_product_meta_lookup l " +
        "JOIN wp_postmeta s ON s.post_id = l.product_id AND s.meta_key = '_stock' " +
        "JOIN wp_postmeta t ON t.post_id = l.product_id AND t.meta_key = '_stock_status'";
    /// <summary>
    /// The titles table feeds Ambiente 0, with royalty as the quantity. Art and ArtDisponible feed
    /// Ambiente 1, where the tests expect only the shown articles of company AMSPS in warehouse
    /// AMS, so the GDL and OTRA rows of PS2091 and the hidden MC3021 are left out.
    /// </summary>
    const string Seed = @"
CREATE TABLE titles (title_id TEXT, royalty INTEGER);
INSERT INTO titles VALUES ('BU1032', 5), ('PC1035', 0), ('PS2091', NULL), ('ZZ0001', 8);
CREATE TABLE Art (Articulo TEXT, WMostrar INTEGER);
INSERT INTO Art VALUES ('BU1032', 1), ('PC1035', 1), ('PS2091', 1), ('MC3021', 0);
CREATE TABLE ArtDisponible (Articulo TEXT, Empresa TEXT, Almacen TEXT, Disponible REAL);
INSERT INTO ArtDisponible VALUES ('BU1032', 'AMSPS', 'AMS', 2.5), ('PC1035', 'AMSPS', 'AMS', -3),
  ('PS2091', 'AMSPS', 'GDL', 9), ('PS2091', 'OTRA', 'AMS', 4), ('MC3021', 'AMSPS', 'AMS', 6);";
    const int ErpPort = 14339;
    /// <summary>
    /// Each fixture instance has its own folder, which holds the seed script and the program's log
    /// and is removed in Dispose.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    readonly Process erp;

    public StockSyncTests()
    {
        Exec(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "shop.sql")) +
             "TRUNCATE actualiza_inventario; INSERT INTO actualiza_inventario VALUES ('OLD', 99);");
        File.WriteAllText(Path.Combine(dir, "seed.sql"), Seed);
        erp = Process.Start(new ProcessStartInfo("dotnet", $"SqlServer.dll {ErpPort} {dir}/seed.sql")
            { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true });
        erp.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        erp.Kill();
        erp.WaitForExit();
        Directory.Delete(dir, true);
    }

    static string Exec(string sql)
    {
        using var connection = new MySqlConnection(Shop);
        connection.Open();
        // ExecuteScalar returns the first column of the first row; a null result, such as
        // GROUP_CONCAT over no rows, comes back as a null string.
        return new MySqlCommand(sql, connection).ExecuteScalar()?.ToString();
    }

    string Run(string ambiente, string lista, int mysqlPort = 3306)
    {
        // The config sits beside the test binaries and is overwritten by every run. Lista is
        // written in double quotes because its value holds single-quoted SKUs.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "Interface_Actualiza_Inventario.dll.config"), $@"<configuration><appSettings>
<add key='logPath' value='{dir}/log'/><add key='Ambiente' value='{ambiente}'/><add key='Lista' value=""{lista}""/>
<add key='ServidorS' value='127.0.0.1,{ErpPort}'/><add key='CatalogoS' value='erp'/><add key='UsuarioS' value='sa'/><add key='ContraseniaS' value='erp'/>
<add key='ServidorM' value='127.0.0.1'/><add key='CatalogoM' value='tienda'/><add key='UsuarioM' value='tienda'/>
<add key='ContraseniaM' value='tienda'/><add key='PuertoM' value='{mysqlPort}'/></appSettings></configuration>");
        using var run = Process.Start("dotnet", Path.Combine(AppContext.BaseDirectory, "Interface_Actualiza_Inventario.dll"));
        run.WaitForExit();
        Assert.Equal(0, run.ExitCode);
        // Single throws unless the run left exactly one log file in the folder.
        return File.ReadAllText(Directory.GetFiles(dir + "/log").Single());
    }

    [Fact]
    public void SyncStagesEveryTitleAndUpdatesEachMatchingProduct()
    {
        var log = Run("0", "");
        // The stale OLD row is gone, and PS2091's null royalty is expected to be staged as 0.
        Assert.Equal("BU1032=5 PC1035=0 PS2091=0 ZZ0001=8", Exec(Staged));
        Assert.Equal("10:5:instock:5:instock 11:5:instock:5:instock 12:0:outofstock:0:outofstock " +
                     "13:0:outofstock:0:outofstock 14:1:instock:1:instock", Exec(Products));
        Assert.Contains(" - 4 registo(s) insertados\n", log);
        Assert.Contains(" - 4 registo(s) actualizados\n", log);
        Assert.EndsWith(" - Fin de Proceso\n\n", log);
    }

    [Fact]
    public void ListaLimitsTheSyncToTheListedSkus()
    {
        Run("0", "'BU1032','PC1035'");
        Assert.Equal("BU1032=5 PC1035=0", Exec(Staged));
        Assert.Equal("10:5:instock:5:instock 11:5:instock:5:instock 12:0:outofstock:0:outofstock " +
                     "13:1:instock:1:instock 14:1:instock:1:instock", Exec(Products));
    }

    [Fact]
    public void AmbienteOneReadsShownArticlesOfTheCompanyWarehouse()
    {
        Run("1", "");
        Assert.Equal("BU1032=2.5 PC1035=-3", Exec(Staged));
        Assert.Equal("10:2.5:instock:2.5:instock 11:2.5:instock:2.5:instock 12:-3:outofstock:-3:outofstock " +
                     "13:1:instock:1:instock 14:1:instock:1:instock", Exec(Products));
    }

    [Fact]
    public void SyncHasNoCapOnArticlesOrProducts()
    {
        using (var erpSql = new SqlConnection($"Data Source=127.0.0.1,{ErpPort};User Id=sa;Password=erp"))
        {
            erpSql.Open();
            new SqlCommand("INSERT INTO titles WITH RECURSIVE n(k) AS (SELECT 1 UNION ALL SELECT k + 1 FROM n WHERE k < 2001) " +
                           "SELECT 'X' || k, 1 FROM n", erpSql).ExecuteNonQuery();
        }
        // seq_100_to_10100 is a MariaDB sequence table giving 10001 rows, so 10001 extra products
        // all carry SKU BU1032. That makes 10001 + 4 = 10005 expected updates, and 10001 +
        // products 10 and 11 = 10003 products at 5 instock.
        Exec("INSERT INTO wp_wc_product_meta_lookup (product_id, sku) SELECT seq, 'BU1032' FROM seq_100_to_10100");
        var log = Run("0", "");
        Assert.Contains(" - 2005 registo(s) insertados\n", log);
        Assert.Contains(" - 10005 registo(s) actualizados\n", log);
        Assert.Equal("10003", Exec("SELECT COUNT(*) FROM wp_wc_product_meta_lookup WHERE stock_quantity = 5 AND stock_status = 'instock'"));
    }

    [Fact]
    public void UnreachableShopLogsTheErrorAndChangesNothing()
    {
        var before = Exec(Products);
        // Nothing listens on port 1, so the shop connection fails. The log must end with an Error
        // line, and neither the products nor the stale staging row may change.
        var log = Run("0", "", mysqlPort: 1);
        Assert.Matches(" - Error [^\n]*\n$", log);
        Assert.Equal(before, Exec(Products));
        Assert.Equal("OLD=99", Exec(Staged));
    }
}

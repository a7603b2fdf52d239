/*
 * Copies available stock from a SQL Server database into a MySQL staging table, then writes each
 * quantity and an in-stock or out-of-stock status into three product tables in the same MySQL
 * database. Main reads settings, checks both connections, empties actualiza_inventario, runs one
 * of four source queries chosen by Ambiente and Lista, and inserts each result row. It then reads
 * the staging rows back, finds the product ids for each sku in wp_wc_product_meta_lookup, and
 * updates the lookup table and two wp_postmeta keys for each product. Several parallel lists carry
 * data between these steps and must stay index-aligned. Log appends each step to a daily file, and
 * a database error in the insert or update loops is logged and ends the run.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using System.Data.SqlClient;

namespace Interface_Actualiza_Inventario
{
    /// <summary>
    /// Runs as one batch pass, and the only state kept between runs is what the MySQL tables hold.
    /// </summary>
    class StockSync
    {
        [STAThread]
        static void Main()
        {
            //VARIABLES GENERALES
            string RutaLog = System.Configuration.ConfigurationManager.AppSettings["logPath"].ToString();
            Log log = new Log(RutaLog);
            // i first counts rows inserted into staging. It is then reset and reused as the number
            // of staging rows read back, which bounds the lookup loop.
            int i=0;
            // ict counts products whose three updates all completed.
            int ict=0;
            // Ambiente 0 selects the query on the titles table, and any other number selects the
            // ArtDisponible query. A missing key makes ToString throw, and non-numeric text makes
            // int.Parse throw, both before the start is logged.
            int Ambiente = int.Parse(System.Configuration.ConfigurationManager.AppSettings["Ambiente"].ToString());
            // Lista is pasted verbatim inside an IN (...) clause, so it must already be SQL
            // literal text, such as 'A1','B2'. Blank or whitespace-only text means no sku filter.
            string ListaArt = System.Configuration.ConfigurationManager.AppSettings["Lista"].ToString();
            //SQL SERVER
            string sServidorS = System.Configuration.ConfigurationManager.AppSettings["ServidorS"].ToString();
            string sCatalogoS = System.Configuration.ConfigurationManager.AppSettings["CatalogoS"].ToString();
            string sUsuarioS = System.Configuration.ConfigurationManager.AppSettings["UsuarioS"].ToString();
            string sContraseniaS = System.Configuration.ConfigurationManager.AppSettings["ContraseniaS"].ToString();
            //MYSQL
            string sServidorM = System.Configuration.ConfigurationManager.AppSettings["ServidorM"].ToString();
            string sCatalogoM = System.Configuration.ConfigurationManager.AppSettings["CatalogoM"].ToString();
            string sUsuarioM = System.Configuration.ConfigurationManager.AppSettings["UsuarioM"].ToString();
            string sContraseniaM = System.Configuration.ConfigurationManager.AppSettings["ContraseniaM"].ToString();
            int sPuertoM = int.Parse(System.Configuration.ConfigurationManager.AppSettings["PuertoM"].ToString());
            
            //Conexiones
            MySqlConnection conM;
            SqlConnection conS;

            //OBTENCION DE EXISTENCIAS
            string sArticulo;
            double dDisponible;
            string insertInv;
            // arsku and ardisp are filled together from the staging table, so index m names the
            // same row in both.
            List<string> arsku = new List<string>();
            List<double> ardisp = new List<double>();
            // artprod, arstock_status and ardisp2 gain one entry per lookup match. A sku matching
            // two products yields two aligned entries, and a sku with no match yields none.
            List<string> artprod = new List<string>();
            List<string> arstock_status = new List<string>();
            List<double> ardisp2 = new List<double>();

            //PARAMETROS CONEXIÓN MYSQL
            string conxM = "server=" + sServidorM + "; uid=" + sUsuarioM + ";pwd=" + sContraseniaM + ";database=" + sCatalogoM+ "; port="+ sPuertoM.ToString();
            // PARAMETROS CONEXIÓN SQL SERVER
            string conxS = "Data Source=" + sServidorS + "; Initial Catalog=" + sCatalogoS + "; User Id=" + sUsuarioS + "; Password=" + sContraseniaS;

            //Log
            log.Add("***********");
            log.Add("Inicio de Proceso Interface_Actualiza_Inventario");

            //CONEXIÓN
            try
            {
                // Each connection is opened and disposed at once only as a reachability check. A
                // DbException from either is logged and ends the run before the staging table is
                // touched.
                using (conM = new MySqlConnection(conxM))
                {
                    conM.Open();
                    log.Add("Conexión a MySql");
                }
                using (conS = new SqlConnection(conxS))
                {
                    conS.Open();
                    log.Add("Conexión a Sql Server");
                }
            }
            catch (System.Data.Common.DbException ex)
            {
                log.Add("Error " + ex.Source + ", Descripción " + ex.Message);
                return;
            }
            //Informacion de arts a considerar:
            using (conM = new MySqlConnection(conxM))
            {
                conM.Open();
                // The staging table is emptied first, so the later read-back sees only this run's
                // rows. If the source query then throws, the table is left empty.
                using (MySqlCommand cmdx = new MySqlCommand("truncate table actualiza_inventario", conM))
                {
                    cmdx.CommandType = System.Data.CommandType.Text;
                    cmdx.ExecuteNonQuery();
                    log.Add("Truncado de tabla");
                }
            }

                // Every variant returns sku in column 0 and quantity in column 1, and the read
                // loop depends on that order.
                if (Ambiente == 0)
            {
            if (ListaArt.Trim() == "")
                {
                    // In this variant isnull maps a NULL royalty to 0. The ArtDisponible variants
                    // give Disponible no such default.
                    insertInv = "Select t.title_id as sku, isnull(t.royalty,0) as Disponible from titles t ";
                }
            else { 
                    insertInv = "Select t.title_id as sku, isnull(t.royalty,0) as Disponible from titles t " +
                                    "   where len(t.title_id)>0 and t.title_id in (" + ListaArt + ");";
                 }
            }
            else
            {
            if (ListaArt.Trim() == "")
                {
                    insertInv = "select ArtDisponible.Articulo as sku, ArtDisponible.Disponible " +
                                "   from ArtDisponible JOIN Art on ArtDisponible.Articulo = Art.Articulo " +
                                "   where Empresa = 'AMSPS' AND ArtDisponible.Almacen = 'AMS' AND WMostrar = 1 ";
                 }
            else
            {
                insertInv = "select ArtDisponible.Articulo as sku, ArtDisponible.Disponible " +
                            "   from ArtDisponible JOIN Art on ArtDisponible.Articulo = Art.Articulo " +
                            "   where Empresa = 'AMSPS' AND ArtDisponible.Almacen = 'AMS' AND WMostrar = 1 " +
                            "   and ArtDisponible.Articulo in (" + ListaArt + ");";
                 }
            }

            // The chosen SELECT, including the pasted list, is logged before it runs.
            log.Add(insertInv);
            log.Add("Consulta de existencias");

            using (conS = new SqlConnection(conxS))
                {
                    log.Add("Apertura de conexión");
                    conS.Open();
                    using (SqlCommand cmdx = new SqlCommand(insertInv, conS))
                    {
                        log.Add("Apertura de comando");
                        // The SQL Server reader stays open while each source row gets its own new
                        // MySQL connection and a single INSERT.
                        using (SqlDataReader rdrx = cmdx.ExecuteReader())
                        {
                            log.Add("Apertura de reader");
                            while (rdrx.Read())
                            {
                                // GetString expects column 0 to be non-null text.
                                sArticulo = rdrx.GetString(0);
                                log.Add(sArticulo);
                                // Going through ToString and double.Parse accepts integer, decimal
                                // or float columns. Both conversions use the current culture, so
                                // the decimal separator matches.
                                dDisponible = double.Parse(rdrx.GetValue(1).ToString());
                                log.Add(dDisponible.ToString());
                                using (conM = new MySqlConnection(conxM))
                                {
                                    conM.Open();
                                    try
                                    {
                                        insertInv = "  INSERT INTO actualiza_inventario (sku, cantidad)";
                                        insertInv += "\tVALUES ";
                                        insertInv += "(@sku, @cantidad);";
                                        log.Add(insertInv);
                                        using (MySqlCommand cmd = new MySqlCommand(insertInv, conM))
                                        {
                                            cmd.CommandType = System.Data.CommandType.Text;
                                            // The sku is trimmed here, so the later product lookup
                                            // matches on the trimmed value.
                                            cmd.Parameters.AddWithValue("@sku", sArticulo.Trim());
                                            cmd.Parameters.AddWithValue("@cantidad", dDisponible);
                                            cmd.ExecuteNonQuery();
                                            i++;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        log.Add("Error " + ex.Source + ", Descripción " + ex.Message);
                                        // Leaving Main keeps the rows already inserted in staging,
                                        // and no product table is updated in this run.
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
                log.Add(i.ToString() + " registo(s) insertados");
            //ACTUALIZACIÓN EN ESTATUS (stock_status)
            string selectorig;
            using (conM = new MySqlConnection(conxM))
            {
                i = 0;
                conM.Open();
                // order by 1 sorts by sku, so lookups and updates run in sku order.
                selectorig = "Select sku, cantidad from actualiza_inventario order by 1 asc;";
                using (MySqlCommand cmdo = new MySqlCommand(selectorig, conM))
                using (MySqlDataReader rdro = cmdo.ExecuteReader())
                {
                    while (rdro.Read())
                    {
                        arsku.Add(rdro.GetString(0));
                        ardisp.Add(rdro.GetDouble(1));
                        i++;
                    }
                }
            }
            //Estructura de articulos a convertir
            //En caso de que sea mayor a CERO marcar 'instock', en caso contrario, 'outofstock'   
            int j = 0;
            // Opens one connection and runs one parameterized lookup per staging row. The bound i
            // is the count just read back.
            for (int m = 0; m < i; m++)
            {
                using (conM = new MySqlConnection(conxM))
                {
                    conM.Open();
                    selectorig = "Select product_id, sku from wp_wc_product_meta_lookup where sku = @sku;";
                    using (MySqlCommand cmdo = new MySqlCommand(selectorig, conM))
                    {
                        cmdo.Parameters.AddWithValue("@sku", arsku[m]);
                        using (MySqlDataReader rdro = cmdo.ExecuteReader())
                        {
                            while (rdro.Read())
                            {
                                artprod.Add(rdro.GetString(0));
                                // The status follows the quantity. For example, 5 gives instock,
                                // while 0 or -2 gives outofstock.
                                arstock_status.Add((ardisp[m] > 0) ? "instock" : "outofstock");
                                ardisp2.Add(ardisp[m]);
                                j++;
                            }
                        }
                    }
                }
            }

            // j, set in the lookup loop, is the length of all three aligned lists.
            ict = 0;
            for (int m = 0; m < j; m++)
            {
                using (conM = new MySqlConnection(conxM))
                {
                    // The three updates for a product share a connection but no transaction. An
                    // error in the second or third statement leaves the earlier ones applied for
                    // that product.
                    try
                    {
                        conM.Open();
                        //Primera tabla
                        insertInv = "Update wp_wc_product_meta_lookup set stock_quantity = @cantidad" +
                                    ",  stock_status =  @estatus " +
                                    " where product_id = @producto;";
                        using (MySqlCommand cmdo = new MySqlCommand(insertInv, conM))
                        {
                            cmdo.CommandType = System.Data.CommandType.Text;
                            cmdo.Parameters.AddWithValue("@cantidad", ardisp2[m]);
                            cmdo.Parameters.AddWithValue("@estatus", arstock_status[m]);
                            cmdo.Parameters.AddWithValue("@producto", artprod[m]);
                            cmdo.ExecuteNonQuery();
                        }

                        log.Add("----------");
                        log.Add(insertInv);

                        //Segunda tabla
                        insertInv = "Update wp_postmeta set meta_value =@cantidad" +
                                    "  where post_id = @producto" +
                                    "  and meta_key = '_stock'";
                        using (MySqlCommand cmdo = new MySqlCommand(insertInv, conM))
                        {
                            cmdo.CommandType = System.Data.CommandType.Text;
                            cmdo.Parameters.AddWithValue("@cantidad", ardisp2[m]);
                            cmdo.Parameters.AddWithValue("@producto", artprod[m]);
                            cmdo.ExecuteNonQuery();
                        }
                        log.Add(insertInv);

                        //Tercera tabla
                        insertInv = "Update wp_postmeta set meta_value = @estatus" +
                                    "  where post_id = @producto" +
                                    "  and meta_key = '_stock_status'";
                        using (MySqlCommand cmdo = new MySqlCommand(insertInv, conM))
                        {
                            cmdo.CommandType = System.Data.CommandType.Text;
                            cmdo.Parameters.AddWithValue("@estatus", arstock_status[m]);
                            cmdo.Parameters.AddWithValue("@producto", artprod[m]);
                            cmdo.ExecuteNonQuery();
                        }
                        log.Add(insertInv);
                        // ict rises only after all three statements for this product have run.
                        ict++;
                    }
                    catch (Exception ex)
                    {
                        // Products after this one keep their previous values, because the run ends
                        // here.
                        log.Add("Error " + ex.Source + ", Descripción " + ex.Message);
                        return;
                    }
                }
            }
            log.Add(ict.ToString() + " registo(s) actualizados");
            //PROCESO FINALIZADO
            log.Add("Fin de Proceso\n");
        }
    }

    /// <summary>
    /// Handles how log output should be written
    /// </summary>
    public class Log
    {
        /// <summary>
        /// Directory that holds the log files, with one file per day inside it.
        /// </summary>
        private readonly string Path;

        /// <summary>
        /// Only stores the path. Nothing is created until the first Add.
        /// </summary>
        public Log(string Path)
        {
            this.Path = Path;
        }

        /// <summary>
        /// Writes the message in the log file
        /// </summary>
        /// <param name="sLog">Message to be written</param>
        public void Add(string sLog)
        {
            // The directory check runs on every call, so a directory removed during the run is
            // created again.
            CreateDirectory();

            string file = GetNameFile();

            string message = "";
            // DateTime.Now is formatted with the current culture. Each entry is the timestamp, " -
            // ", the message and a newline.
            message += DateTime.Now + " - " + sLog + Environment.NewLine;

            // The file is opened in append mode and closed after each message, so every entry is
            // on disk before the next call.
            System.IO.StreamWriter ObjSWriter = new System.IO.StreamWriter(Path + "/" + file, true);
            ObjSWriter.Write(message);
            ObjSWriter.Close();
        }

        /// <summary>
        /// Returns the name of the file
        /// </summary>
        /// <returns>Log file name</returns>
        private string GetNameFile()
        {
            // Month and day are not zero-padded. For example, month 3 and day 5 produce _3_5, not
            // _03_05. A run that passes midnight splits its entries across two files.
            return "log_ActualizaInventario_" + DateTime.Now.Year + "_" + DateTime.Now.Month + "_" + DateTime.Now.Day + ".txt";
        }

        /// <summary>
        /// Creates the directory in which the logs are allocated
        /// </summary>
        private void CreateDirectory()
        {
            try
            {
                if (!System.IO.Directory.Exists(Path))
                {
                    System.IO.Directory.CreateDirectory(Path);
                }
            }
            catch (System.IO.DirectoryNotFoundException ex)
            {
                // A DirectoryNotFoundException is rethrown as a plain Exception carrying only its
                // message. Other IO or access exceptions propagate unchanged.
                throw new Exception(ex.Message);
            }
        }
    }

}

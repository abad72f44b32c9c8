/*
 * Runs stored procedures on the SQL Server database named by the ConnectString app setting: list
 * queries that fill a DataSet, integrate and insert calls that write rows, error logging, and a
 * system-user lookup. The data methods build typed SqlParameters and add optional inputs only when
 * non-empty. On an exception they pass its message and stack trace to SetLogError, so a failed
 * call returns an empty DataSet, an empty string or nothing. SetLogError and SetLogErrorStatic
 * discard their own failures. GetSystemUser goes through DataManager instead and throws when no
 * user matches.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.UI.WebControls;
using System.Xml;
using System.Xml.XPath;

using System.IO.Compression;
using log4net;

namespace NotificationWS
{
    public class Utilities
    {
        /// <summary>
        /// Loads log4net settings from the application's configuration file every time an instance
        /// is created.
        /// </summary>
        public Utilities()
        {
            log4net.Config.XmlConfigurator.Configure();
        }

        #region GET_CONNECTION_STRING
        /// <summary>
        /// Read again on every database call; the AppSettings indexer returns null when the
        /// ConnectString key is absent.
        /// </summary>
        public static string GetConnectionString()
        {
            return System.Configuration.ConfigurationManager.AppSettings["ConnectString"];
        }
        #endregion



        #region LAYOUTS
        #region GET CRM_LAYOUT_SKU_ELEMENT LIST 

        public System.Data.DataSet GetCrmLayoutElementListG(string Fields, string Filter)
        {
            return GetCrmLayoutElementListG(Fields, Filter, "Environment, Security, IsDisabled");
        }

        /// <summary>
        /// Calls tb_crm_layout_config_list_g and returns its rows in a table named "nodelist".
        /// Fields and Filter are added only when non-empty, so null and "" both mean the parameter
        /// is left out. OrderBy is always added. On any exception the error is logged and the
        /// DataSet comes back without that table, so callers should check Tables before indexing
        /// into it.
        /// </summary>
        public System.Data.DataSet GetCrmLayoutElementListG(string Fields, string Filter, string OrderBy)
        {
            System.Data.DataSet ds = new System.Data.DataSet();

            try
            {                
                // The connection is never opened here: SqlDataAdapter.Fill opens a closed
                // connection itself and closes it again when it is done.
                using (SqlConnection conn = new SqlConnection(GetConnectionString()))
                {
                    System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandText = "tb_crm_layout_config_list_g";
                    cmd.Connection = conn;

                    System.Data.SqlClient.SqlParameter param= new System.Data.SqlClient.SqlParameter();

                    if (!string.IsNullOrEmpty(Fields)) {
                        param = new System.Data.SqlClient.SqlParameter();
                        param.ParameterName = "@Fields";
                        param.SqlDbType = System.Data.SqlDbType.NVarChar;
                        cmd.Parameters.Add(param);
                        cmd.Parameters["@Fields"].Value = Fields;
                    }
                    
                    if (!string.IsNullOrEmpty(Filter)) {
                        param = new System.Data.SqlClient.SqlParameter();
                        param.ParameterName = "@Filter";
                        param.SqlDbType = System.Data.SqlDbType.NVarChar;
                        cmd.Parameters.Add(param);
                        cmd.Parameters["@Filter"].Value = Filter;
                    }

                    // Unlike the two optional inputs above, @OrderBy is added unconditionally.
                    param = new System.Data.SqlClient.SqlParameter();
                    param.ParameterName = "@OrderBy";
                    param.SqlDbType = System.Data.SqlDbType.NVarChar;
                    cmd.Parameters.Add(param);
                    cmd.Parameters["@OrderBy"].Value = OrderBy;

                    SqlDataAdapter da = new SqlDataAdapter(cmd);                    
                    da.Fill(ds, "nodelist");
                }

            }
            catch (Exception ex)
            {
                SetLogError("GetCrmLayoutElementListG", ex.Message + " - " + ex.StackTrace);
            }

            // Reached on both success and failure; an empty DataSet is the only sign that the
            // query failed.
            return ds;
        }

        #endregion


        #region CREATE LAYOUT
        /// <summary>
        /// Inserts one layout element through tb_crm_layout_config_i and returns the new id from
        /// the output parameter as a string, or "" on failure. Entity and SqlUser are always sent,
        /// and ParentId only when non-empty. Each XML attribute becomes a parameter: known names
        /// map to typed parameters, and every other attribute goes in as a numbered name/value
        /// pair.
        /// </summary>
        public string CreateCrmLayoutElement(string Entity, XmlAttributeCollection Attributes, string SqlUser, string ParentId = "")
        {
            string CrmLayoutElementId = "";

            using (SqlConnection conn = new SqlConnection(GetConnectionString())) {
                // Any failure, including an unparseable ParentId, a bad attribute value or a null
                // Attributes collection in the foreach, is caught below and logged, and
                // CrmLayoutElementId stays "".
                try
                {
                    System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandText = "tb_crm_layout_config_i";
                    cmd.Connection = conn;

                    // The procedure writes the id of the inserted row into this output parameter,
                    // which is read back after execution.
                    var param = new System.Data.SqlClient.SqlParameter();
                    param.ParameterName = "@CrmLayoutElementId";
                    param.SqlDbType = System.Data.SqlDbType.UniqueIdentifier;
                    param.Direction = ParameterDirection.Output;
                    cmd.Parameters.Add(param);

                    param = new System.Data.SqlClient.SqlParameter();
                    param.ParameterName = "@Entity";
                    param.SqlDbType = System.Data.SqlDbType.VarChar;
                    param.Value = Entity;
                    cmd.Parameters.Add(param);

                    param = new System.Data.SqlClient.SqlParameter();
                    param.ParameterName = "@sql_user";
                    param.SqlDbType = System.Data.SqlDbType.VarChar;
                    param.Value = SqlUser;
                    cmd.Parameters.Add(param);

                    if (!string.IsNullOrEmpty(ParentId)) {
                        param = new System.Data.SqlClient.SqlParameter();
                        param.ParameterName = "@ParentId";
                        param.SqlDbType = System.Data.SqlDbType.UniqueIdentifier;
                        // new Guid throws FormatException on text that is not a GUID; the catch
                        // turns that into a logged error and an empty return.
                        param.Value = new Guid(ParentId);
                        cmd.Parameters.Add(param);
                    }

                    // Counts only the attributes that fall to the default case, numbering their
                    // @Attr_NN pairs in the order the attributes appear.
                    int i = 0;

                    foreach (XmlAttribute attributo in Attributes)
                    {
                        switch (attributo.Name)
                        {
                            // These three names map straight to a VarChar parameter of the same
                            // name; for example, ElementName="x" becomes @ElementName = 'x'.
                            case "ElementName":
                            case "Security":
                            case "Environment":
                                param = new System.Data.SqlClient.SqlParameter();
                                param.ParameterName = "@" + attributo.Name;
                                param.SqlDbType = System.Data.SqlDbType.VarChar;
                                param.Value = attributo.Value;
                                cmd.Parameters.Add(param);
                                break;

                            // The value is still a string although the type is SmallInt; SqlClient
                            // converts it when the command runs, so a non-numeric value fails the
                            // whole insert.
                            case "SortOrder":
                            case "IsDefault":
                                param = new System.Data.SqlClient.SqlParameter();
                                param.ParameterName = "@" + attributo.Name;
                                param.SqlDbType = System.Data.SqlDbType.SmallInt;
                                param.Value = attributo.Value;
                                cmd.Parameters.Add(param);
                                break;

                            // Convert.ToBoolean accepts only "True" or "False", in any case and
                            // with surrounding spaces. "1" or "0" throws FormatException, which
                            // fails the whole insert.
                            case "IsDisabled":
                                param = new System.Data.SqlClient.SqlParameter();
                                param.ParameterName = "@" + attributo.Name;
                                param.SqlDbType = System.Data.SqlDbType.Bit;
                                param.Value = Convert.ToBoolean(attributo.Value);
                                cmd.Parameters.Add(param);
                                break;

                            // Any other attribute is sent as two parameters that share the
                            // counter. Example: ElementName="A", Color="red", Width="5" produce
                            // @ElementName='A', @Attr_01_Name='Color', @Attr_01_Value='red',
                            // @Attr_02_Name='Width' and @Attr_02_Value='5'.
                            default:
                                i++;
                                param = new System.Data.SqlClient.SqlParameter();
                                // Pads single digits to two places: i=1 gives "01", i=9 gives "09"
                                // and i=10 gives "10". From i=100 the number has three digits,
                                // "100".
                                param.ParameterName = "@Attr_" + (i < 10 ? "0" : "") + i + "_Name";
                                param.SqlDbType = System.Data.SqlDbType.VarChar;
                                param.Value = attributo.Name;
                                cmd.Parameters.Add(param);

                                param = new System.Data.SqlClient.SqlParameter();
                                param.ParameterName = "@Attr_" + (i < 10 ? "0" : "") + i + "_Value";
                                param.SqlDbType = System.Data.SqlDbType.VarChar;
                                param.Value = attributo.Value;
                                cmd.Parameters.Add(param);

                                break;
                        }
                    }


                    // Unlike Fill, ExecuteNonQuery needs an open connection, so the connection is
                    // opened explicitly just before the call.
                    conn.Open();
                    cmd.ExecuteNonQuery();
                    // Output values exist only after execution. If the procedure leaves the id
                    // NULL, DBNull.ToString() yields "", the same result as a failure.
                    CrmLayoutElementId = cmd.Parameters["@CrmLayoutElementId"].Value.ToString();
                }
                catch (Exception ex)
                {
                    SetLogError("CreateCrmLayoutElement", ex.Message + " - " + ex.StackTrace);
                }

                // Returned from inside the using block, so the connection is disposed after the
                // value has been taken.
                return CrmLayoutElementId;
            }
        }
        #endregion


        #region DELETE LAYOUT FILTER
        public void DeleteCrmLayoutElementFilter(string Filter, string SqlUser = "") 
        {            
            using (SqlConnection conn = new SqlConnection(GetConnectionString()))
            {
                try
                {
                    System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandText = "tb_crm_layout_config_d_filter";
                    cmd.Connection = conn;

                    System.Data.SqlClient.SqlParameter param = null;

                    param = new System.Data.SqlClient.SqlParameter();
                    param.ParameterName = "@Filter";
                    param.SqlDbType = System.Data.SqlDbType.VarChar;
                    param.Value = Filter;
                    cmd.Parameters.Add(param);
                        
                    if (!string.IsNullOrEmpty(SqlUser)) {
                        param = new System.Data.SqlClient.SqlParameter();
                        param.ParameterName = "@sql_user";
                        param.SqlDbType = System.Data.SqlDbType.VarChar;
                        param.Value = SqlUser;
                        cmd.Parameters.Add(param);
                    }

                    // Always Guid.Empty, as in every other write and log call in this class; no
                    // caller-supplied user id reaches the database this way.
                    param = new System.Data.SqlClient.SqlParameter();
                    param.ParameterName = "@SystemUserId";
                    param.SqlDbType = System.Data.SqlDbType.UniqueIdentifier;
                    param.Value = Guid.Empty;
                    cmd.Parameters.Add(param);

                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    SetLogError("DeleteCrmLayoutElementFilter", ex.Message + " - " + ex.StackTrace);
                }
            }
        }
        #endregion


        #endregion

        #region APP SETTINGS

        #region GET
        /// <summary>
        /// Calls tb_appsettings_list_g and returns rows in a table named "result". Fields and
        /// Filter are sent only when non-empty, and there is no ordering input. On failure the
        /// error is logged and the DataSet has no tables.
        /// </summary>
        public System.Data.DataSet GetAppSettingsListG(string Fields, string Filter)
        {
           System.Data.DataSet ds = new System.Data.DataSet();

           try
           {
               using (SqlConnection conn = new SqlConnection(GetConnectionString()))
               {
                   System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                   cmd.CommandType = System.Data.CommandType.StoredProcedure;
                   cmd.CommandText = "tb_appsettings_list_g";
                   cmd.Connection = conn;

                   System.Data.SqlClient.SqlParameter param = new System.Data.SqlClient.SqlParameter();

                   if (!string.IsNullOrEmpty(Fields))
                   {
                       param = new System.Data.SqlClient.SqlParameter();
                       param.ParameterName = "@Fields";
                       param.SqlDbType = System.Data.SqlDbType.NVarChar;
                       cmd.Parameters.Add(param);
                       cmd.Parameters["@Fields"].Value = Fields;
                   }

                   if (!string.IsNullOrEmpty(Filter))
                   {
                       param = new System.Data.SqlClient.SqlParameter();
                       param.ParameterName = "@Filter";
                       param.SqlDbType = System.Data.SqlDbType.NVarChar;
                       cmd.Parameters.Add(param);
                       cmd.Parameters["@Filter"].Value = Filter;
                   }

                   SqlDataAdapter da = new SqlDataAdapter(cmd);
                   da.Fill(ds, "result");
               }

           }
           catch (Exception ex)
           {
               SetLogError("GetAppSettingsListG", ex.Message + " - " + ex.StackTrace);
           }

           return ds;
        }
        #endregion


        #region INTEGRATE
        /// <summary>
        /// Writes one app-setting key and value through tb_appsettings_integrate. Description and
        /// AppModule default to "" and are always sent, so an omitted argument reaches the
        /// procedure as an empty string rather than being left out. Errors are logged, not thrown.
        /// </summary>
        public void IntegrateAppSettings(string AppKey, string AppValue, string Description = "", string AppModule = "")
        {
            using (SqlConnection conn = new SqlConnection(GetConnectionString()))
            {
                try
                {
                    System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandText = "tb_appsettings_integrate";
                    cmd.Connection = conn;

                    var param = new System.Data.SqlClient.SqlParameter();

                    param = new System.Data.SqlClient.SqlParameter();
                    param.ParameterName = "@AppKey";
                    param.SqlDbType = System.Data.SqlDbType.VarChar;
                    // Size 255 caps what is sent here and for the three text parameters below:
                    // SqlClient truncates longer input strings to 255 characters and raises no
                    // error.
                    param.Size = 255;
                    param.Value = AppKey;
                    cmd.Parameters.Add(param);

                    param = new System.Data.SqlClient.SqlParameter();
                    param.ParameterName = "@AppValue";
                    param.SqlDbType = System.Data.SqlDbType.VarChar;
                    param.Size = 255;
                    param.Value = AppValue;
                    cmd.Parameters.Add(param);

                    param = new System.Data.SqlClient.SqlParameter();
                    param.ParameterName = "@Description";
                    param.SqlDbType = System.Data.SqlDbType.VarChar;
                    param.Size = 255;
                    param.Value = Description;
                    cmd.Parameters.Add(param);

                    param = new System.Data.SqlClient.SqlParameter();
                    param.ParameterName = "@AppModule";
                    param.SqlDbType = System.Data.SqlDbType.VarChar;
                    param.Size = 255;
                    param.Value = AppModule;
                    cmd.Parameters.Add(param);

                    param = new System.Data.SqlClient.SqlParameter();
                    param.ParameterName = "@SystemUserId";
                    param.SqlDbType = System.Data.SqlDbType.UniqueIdentifier;
                    param.Value = Guid.Empty;
                    cmd.Parameters.Add(param);

                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    SetLogError("IntegrateAppSettings", ex.Message + " - " + ex.StackTrace);
                }
            }
        }
        #endregion

        #endregion


        #region DICTIONARY

        #region GET
        /// <summary>
        /// Calls tb_dictionary_list_g and returns rows in a table named "dictionaryentries". Unlike
        /// the layout query, OrderBy is optional here; like Fields and Filter, it is left out when
        /// empty, which leaves ordering to the procedure.
        /// </summary>
        public System.Data.DataSet GetDictionaryListG(string Fields, string Filter, string OrderBy = "")
        {
           System.Data.DataSet ds = new System.Data.DataSet();

           try
           {
               using (SqlConnection conn = new SqlConnection(GetConnectionString()))
               {
                   System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                   cmd.CommandType = System.Data.CommandType.StoredProcedure;
                   cmd.CommandText = "tb_dictionary_list_g";
                   cmd.Connection = conn;

                   System.Data.SqlClient.SqlParameter param= new System.Data.SqlClient.SqlParameter();

                   if (!string.IsNullOrEmpty(Fields)) {
                       param = new System.Data.SqlClient.SqlParameter();
                       param.ParameterName = "@Fields";
                       param.SqlDbType = System.Data.SqlDbType.NVarChar;
                       cmd.Parameters.Add(param);
                       cmd.Parameters["@Fields"].Value = Fields;
                   }
                    
                   if (!string.IsNullOrEmpty(Filter)) {
                        param = new System.Data.SqlClient.SqlParameter();
                        param.ParameterName = "@Filter";
                        param.SqlDbType = System.Data.SqlDbType.NVarChar;
                        cmd.Parameters.Add(param);
                        cmd.Parameters["@Filter"].Value = Filter;
                    }

                   if (!string.IsNullOrEmpty(OrderBy)) {
                        param = new System.Data.SqlClient.SqlParameter();
                        param.ParameterName = "@OrderBy";
                        param.SqlDbType = System.Data.SqlDbType.NVarChar;
                        cmd.Parameters.Add(param);
                        cmd.Parameters["@OrderBy"].Value = OrderBy;
                    }

                   SqlDataAdapter da = new SqlDataAdapter(cmd);
                   // On failure the DataSet is returned without this table, so callers should
                   // check Tables before indexing into it.
                   da.Fill(ds, "dictionaryentries");
               }

           }
           catch (Exception ex)
           {
               SetLogError("GetDictionaryListG", ex.Message + " - " + ex.StackTrace);
           }

           return ds;
        }
        #endregion


        #region INTEGRATE
        /// <summary>
        /// Writes one dictionary entry (key, language, value, code and abbreviation) through
        /// tb_dictionary_g_integrate. Every input is always sent as VarChar(255), so longer text is
        /// cut to 255 characters. Failures are logged and swallowed.
        /// </summary>
        public void IntegrateDictionary(string Key, string Lang, string Value, string ValueCode, string ValueAbbr, string DictionaryModule = "")
        {

            using (SqlConnection conn = new SqlConnection(GetConnectionString()))
            {
                
                try
                {
                    System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandText = "tb_dictionary_g_integrate";
                    cmd.Connection = conn;

                    var param = new System.Data.SqlClient.SqlParameter();

                    param = new System.Data.SqlClient.SqlParameter();
                    param.ParameterName = "@Key";
                    param.SqlDbType = System.Data.SqlDbType.VarChar;
                    param.Size = 255;
                    param.Value = Key;
                    cmd.Parameters.Add(param);

                    param = new System.Data.SqlClient.SqlParameter();
                    param.ParameterName = "@Lang";
                    param.SqlDbType = System.Data.SqlDbType.VarChar;
                    param.Size = 255;
                    param.Value = Lang;
                    cmd.Parameters.Add(param);

                    param = new System.Data.SqlClient.SqlParameter();
                    param.ParameterName = "@Value";
                    param.SqlDbType = System.Data.SqlDbType.VarChar;
                    param.Size = 255;
                    param.Value = Value;
                    cmd.Parameters.Add(param);

                    param = new System.Data.SqlClient.SqlParameter();
                    param.ParameterName = "@ValueCode";
                    param.SqlDbType = System.Data.SqlDbType.VarChar;
                    param.Size = 255;
                    param.Value = ValueCode;
                    cmd.Parameters.Add(param);

                    param = new System.Data.SqlClient.SqlParameter();
                    param.ParameterName = "@ValueAbbr";
                    param.SqlDbType = System.Data.SqlDbType.VarChar;
                    param.Size = 255;
                    param.Value = ValueAbbr;
                    cmd.Parameters.Add(param);

                    // DictionaryModule is sent under the name @Module.
                    param = new System.Data.SqlClient.SqlParameter();
                    param.ParameterName = "@Module";
                    param.SqlDbType = System.Data.SqlDbType.VarChar;
                    param.Size = 255;
                    param.Value = DictionaryModule;
                    cmd.Parameters.Add(param);

                    param = new System.Data.SqlClient.SqlParameter();
                    param.ParameterName = "@SystemUserId";
                    param.SqlDbType = System.Data.SqlDbType.UniqueIdentifier;
                    param.Value = Guid.Empty;
                    cmd.Parameters.Add(param);

                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    SetLogError("IntegrateDictionary", ex.Message + " - " + ex.StackTrace);
                }
            }

        }

        #endregion


        #region GET DICTIONARY PROP
        /// <summary>
        /// Results go into "dictionaryentries". ElementName, Entity and CrmLayoutElementId, like
        /// Fields, Filter and OrderBy, are each sent only when non-empty.
        /// </summary>
        public System.Data.DataSet GetDictionaryListGFilter(string ElementName, string Entity, string CrmLayoutElementId, string Fields, string Filter, string OrderBy)
        {
            // Follows the same pattern as GetDictionaryListG with three more optional inputs. On
            // failure the DataSet comes back without the "dictionaryentries" table.
            System.Data.DataSet ds = new System.Data.DataSet();

            try
            {
                using (SqlConnection conn = new SqlConnection(GetConnectionString()))
                {
                    System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandText = "tb_dictionary_list_g_filter";
                    cmd.Connection = conn;

                    System.Data.SqlClient.SqlParameter param = new System.Data.SqlClient.SqlParameter();

                    if (!string.IsNullOrEmpty(ElementName)) {
                        param = new System.Data.SqlClient.SqlParameter();
                        param.ParameterName = "@ElementName";
                        param.SqlDbType = System.Data.SqlDbType.NVarChar;
                        cmd.Parameters.Add(param);
                        cmd.Parameters["@ElementName"].Value = ElementName;
                    }

                    if (!string.IsNullOrEmpty(Entity)) {
                        param = new System.Data.SqlClient.SqlParameter();
                        param.ParameterName = "@Entity";
                        param.SqlDbType = System.Data.SqlDbType.NVarChar;
                        cmd.Parameters.Add(param);
                        cmd.Parameters["@Entity"].Value = Entity;
                    }
                    
                    if (!string.IsNullOrEmpty(CrmLayoutElementId)) {
                        param = new System.Data.SqlClient.SqlParameter();
                        param.ParameterName = "@CrmLayoutElementId";
                        // The element id is passed as NVarChar text, not UniqueIdentifier, so it
                        // is never parsed here, whereas CreateCrmLayoutElement parses ParentId
                        // into a Guid.
                        param.SqlDbType = System.Data.SqlDbType.NVarChar;
                        cmd.Parameters.Add(param);
                        cmd.Parameters["@CrmLayoutElementId"].Value = CrmLayoutElementId;
                    }

                    if (!string.IsNullOrEmpty(Fields)) {
                        param = new System.Data.SqlClient.SqlParameter();
                        param.ParameterName = "@Fields";
                        param.SqlDbType = System.Data.SqlDbType.NVarChar;
                        cmd.Parameters.Add(param);
                        cmd.Parameters["@Fields"].Value = Fields;
                    }
                    
                    if (!string.IsNullOrEmpty(Filter)) {
                        param = new System.Data.SqlClient.SqlParameter();
                        param.ParameterName = "@Filter";
                        param.SqlDbType = System.Data.SqlDbType.NVarChar;
                        cmd.Parameters.Add(param);
                        cmd.Parameters["@Filter"].Value = Filter;
                    }

                    if (!string.IsNullOrEmpty(OrderBy)) {
                        param = new System.Data.SqlClient.SqlParameter();
                        param.ParameterName = "@OrderBy";
                        param.SqlDbType = System.Data.SqlDbType.NVarChar;
                        cmd.Parameters.Add(param);
                        cmd.Parameters["@OrderBy"].Value = OrderBy;
                    }

                    SqlDataAdapter da = new SqlDataAdapter(cmd);                    
                    da.Fill(ds, "dictionaryentries");
                }

            }
            catch (Exception ex)
            {
                SetLogError("GetDictionaryListGFilter", ex.Message + " - " + ex.StackTrace);
            }

            return ds;
        }
        #endregion

        #endregion


        #region PAGE MODULE

        #region GET
        /// <summary>
        /// Calls tb_crm_page_module_list_g with optional Fields, Filter and OrderBy, each left out
        /// when empty. On failure the error is logged and the DataSet has no tables.
        /// </summary>
        public System.Data.DataSet GetPageModuleListG(string Fields, string Filter, string OrderBy = "")
        {
            System.Data.DataSet ds = new System.Data.DataSet();

           try
           {
               using (SqlConnection conn = new SqlConnection(GetConnectionString()))
               {
                   System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                   cmd.CommandType = System.Data.CommandType.StoredProcedure;
                   cmd.CommandText = "tb_crm_page_module_list_g";
                   cmd.Connection = conn;

                   System.Data.SqlClient.SqlParameter param= new System.Data.SqlClient.SqlParameter();

                   if (!string.IsNullOrEmpty(Fields)) {
                       param = new System.Data.SqlClient.SqlParameter();
                       param.ParameterName = "@Fields";
                       param.SqlDbType = System.Data.SqlDbType.NVarChar;
                       cmd.Parameters.Add(param);
                       cmd.Parameters["@Fields"].Value = Fields;
                   }
                    
                   if (!string.IsNullOrEmpty(Filter)) {
                        param = new System.Data.SqlClient.SqlParameter();
                        param.ParameterName = "@Filter";
                        param.SqlDbType = System.Data.SqlDbType.NVarChar;
                        cmd.Parameters.Add(param);
                        cmd.Parameters["@Filter"].Value = Filter;
                    }

                   if (!string.IsNullOrEmpty(OrderBy)) {
                        param = new System.Data.SqlClient.SqlParameter();
                        param.ParameterName = "@OrderBy";
                        param.SqlDbType = System.Data.SqlDbType.NVarChar;
                        cmd.Parameters.Add(param);
                        cmd.Parameters["@OrderBy"].Value = OrderBy;
                    }

                   SqlDataAdapter da = new SqlDataAdapter(cmd);
                   // The result table is also named "dictionaryentries", so callers must look it
                   // up under that name.
                   da.Fill(ds, "dictionaryentries");
               }

           }
           catch (Exception ex)
           {
               SetLogError("GetPageModuleListG", ex.Message + " - " + ex.StackTrace);
           }

            return ds;

        }

        /// <summary>
        /// Looks up the module for one page through tb_crm_page_module_g and returns the ModuleName
        /// from the first row of the first table. It returns "" when nothing matches (Rows[0]
        /// throws, and the exception is caught and logged as an error), when ModuleName is NULL, or
        /// on any other failure, so "" alone does not say which of these happened.
        /// </summary>
        public string GetCrmPageModule(string PageName)
        {
            string CrmModuleName = "";

            try
            {
                using (SqlConnection conn = new SqlConnection(GetConnectionString()))
                {
                    SqlCommand cmd = new SqlCommand();
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "tb_crm_page_module_g";
                    cmd.Connection = conn;

                    SqlParameter param = new SqlParameter();
                    // An empty or null PageName leaves @Page out altogether instead of sending an
                    // empty string.
                    if (!string.IsNullOrEmpty(PageName))
                    {
                        param = new SqlParameter();
                        param.ParameterName = "@Page";
                        param.SqlDbType = System.Data.SqlDbType.NVarChar;
                        cmd.Parameters.Add(param);
                        cmd.Parameters["@Page"].Value = PageName;
                    }

                    DataSet ds = new DataSet();
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    da.Fill(ds, "crmpagemodule");

                    // Only the first row is used; any further rows the procedure returns are
                    // ignored.
                    CrmModuleName = ds.Tables[0].Rows[0]["ModuleName"].ToString();


                }
            }
            catch (Exception ex)
            {
                SetLogError("GetCrmPageModule", ex.Message + " - " + ex.StackTrace);
            }

            return CrmModuleName;
        }
        #endregion


        #region INTEGRATE
        /// <summary>
        /// Inserts a page pattern with its module name through tb_crm_page_module_i. CommonPath
        /// defaults to "" and is always sent, and each text value goes as VarChar(255). Failures
        /// are logged and swallowed.
        /// </summary>
        public void IntegratePageModule(string PagePattern, string ModuleName, string CommonPath = "")
        {

            using (SqlConnection conn = new SqlConnection(GetConnectionString()))
            {

                try
                {
                    System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                    System.Data.SqlClient.SqlParameter param = null;
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandText = "tb_crm_page_module_i";
                    cmd.Connection = conn;

                    param = new System.Data.SqlClient.SqlParameter();
                    param.ParameterName = "@PagePattern";
                    param.SqlDbType = System.Data.SqlDbType.VarChar;
                    param.Size = 255;
                    param.Value = PagePattern;
                    cmd.Parameters.Add(param);

                    param = new System.Data.SqlClient.SqlParameter();
                    param.ParameterName = "@ModuleName";
                    param.SqlDbType = System.Data.SqlDbType.VarChar;
                    param.Size = 255;
                    param.Value = ModuleName;
                    cmd.Parameters.Add(param);


                    param = new System.Data.SqlClient.SqlParameter();
                    param.ParameterName = "@CommonPath";
                    param.SqlDbType = System.Data.SqlDbType.VarChar;
                    param.Size = 255;
                    param.Value = CommonPath;
                    cmd.Parameters.Add(param);


                    param = new System.Data.SqlClient.SqlParameter();
                    param.ParameterName = "@SystemUserId";
                    param.SqlDbType = System.Data.SqlDbType.UniqueIdentifier;
                    param.Value = Guid.Empty;
                    cmd.Parameters.Add(param);

                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    SetLogError("IntegratePageModule", ex.Message + " - " + ex.StackTrace);
                }
            }
        }
        #endregion

        #endregion


        #region ACTIVITY LOG

        #region TABLE
        /// <summary>
        /// Inserts one row through tb_log_error_i, with Page as the module and Description as the
        /// text. The data methods call it from their catch blocks, and its connection and execution
        /// errors are caught and discarded. Description must be non-null, because its Length is
        /// read outside the try.
        /// </summary>
        public void SetLogError(string Page, string Description)
        {

            using (SqlConnection conn = new SqlConnection(GetConnectionString()))
            {

                SqlCommand cmdActivity = new SqlCommand();
                cmdActivity.CommandType = CommandType.StoredProcedure;
                cmdActivity.CommandText = "tb_log_error_i";
                cmdActivity.Connection = conn;

                string DescriptionShort = Description;
                // Cuts long text to exactly 1000 characters to fit @Description: the first 495, a
                // 5-character " ... " marker, then the last 500. Example: a 1,500-character
                // message keeps characters 0–494 and 1000–1499. Text of 1000 characters or fewer
                // is sent unchanged.
                if (Description.Length>1000) {
                    DescriptionShort = Description.Substring(0, 495) + " ... " + Description.Substring(Description.Length - 500, 500);
                }


                // The procedure returns the new log id in this output parameter; this method does
                // not read it.
                SqlParameter paramActivity = new SqlParameter();
                paramActivity.ParameterName = "@LogErrorId";
                paramActivity.SqlDbType = System.Data.SqlDbType.UniqueIdentifier;
                paramActivity.Direction = ParameterDirection.Output;
                cmdActivity.Parameters.Add(paramActivity);

                paramActivity = new SqlParameter();
                paramActivity.ParameterName = "@Description";
                paramActivity.SqlDbType = System.Data.SqlDbType.NVarChar;
                paramActivity.Size = 1000;
                paramActivity.Value = DescriptionShort;
                cmdActivity.Parameters.Add(paramActivity);

                paramActivity = new SqlParameter();
                paramActivity.ParameterName = "@Module";
                paramActivity.SqlDbType = System.Data.SqlDbType.NVarChar;
                // Page values longer than 100 characters are truncated to fit Size 100.
                paramActivity.Size = 100;
                paramActivity.Value = Page;
                cmdActivity.Parameters.Add(paramActivity);

                paramActivity = new SqlParameter();
                paramActivity.ParameterName = "@SystemUserId";
                paramActivity.SqlDbType = System.Data.SqlDbType.UniqueIdentifier;
                paramActivity.Value = Guid.Empty;
                cmdActivity.Parameters.Add(paramActivity);

                // Failures of the log insert itself are dropped without any trace.
                try { 
                    conn.Open();
                    cmdActivity.ExecuteNonQuery();
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Does the same insert and truncation as SetLogError, but is static, so it can be called
        /// without a Utilities instance and without the log4net configuration step in the
        /// constructor.
        /// </summary>
        public static void SetLogErrorStatic(string Page, string Description)
        {
            using (SqlConnection conn = new SqlConnection(GetConnectionString()))
            {

                SqlCommand cmdActivity = new SqlCommand();
                cmdActivity.CommandType = CommandType.StoredProcedure;
                cmdActivity.CommandText = "tb_log_error_i";
                cmdActivity.Connection = conn;

                string DescriptionShort = Description;
                if (Description.Length > 1000)
                {
                    DescriptionShort = Description.Substring(0, 495) + " ... " + Description.Substring(Description.Length - 500, 500);
                }


                SqlParameter paramActivity = new SqlParameter();
                paramActivity.ParameterName = "@LogErrorId";
                paramActivity.SqlDbType = System.Data.SqlDbType.UniqueIdentifier;
                paramActivity.Direction = ParameterDirection.Output;
                cmdActivity.Parameters.Add(paramActivity);

                paramActivity = new SqlParameter();
                paramActivity.ParameterName = "@Description";
                paramActivity.SqlDbType = System.Data.SqlDbType.NVarChar;
                paramActivity.Size = 1000;
                paramActivity.Value = DescriptionShort;
                cmdActivity.Parameters.Add(paramActivity);

                paramActivity = new SqlParameter();
                paramActivity.ParameterName = "@Module";
                paramActivity.SqlDbType = System.Data.SqlDbType.NVarChar;
                paramActivity.Size = 100;
                paramActivity.Value = Page;
                cmdActivity.Parameters.Add(paramActivity);

                paramActivity = new SqlParameter();
                paramActivity.ParameterName = "@SystemUserId";
                paramActivity.SqlDbType = System.Data.SqlDbType.UniqueIdentifier;
                paramActivity.Value = Guid.Empty;
                cmdActivity.Parameters.Add(paramActivity);

                try
                {
                    conn.Open();
                    cmdActivity.ExecuteNonQuery();
                }
                catch (Exception) { }
            }
        }



        #endregion

        #region SYSTEM USER

        /// <summary>
        /// Finds a system user by exact DomainName through DataManager.QryExecute and maps the
        /// first matching row to a SystemUser. Unlike the other methods here it catches nothing: no
        /// match throws ArgumentException, and errors from the query or from parsing SystemUserId
        /// as a Guid reach the caller. A null domainName is searched as "" but is stored as null in
        /// the result.
        /// </summary>
        public static SystemUser GetSystemUser(string domainName)
        {
            var manager = new DataManager();

            SystemUser user = null;

            // The name lands inside two nested SQL literals, the @Filter literal of the exec text
            // and the DomainName literal within the filter, so each quote is doubled twice.
            // Example: O'Neil becomes O''''Neil in the exec text; the outer literal reads it as
            // O''Neil, and the filter then reads that as O'Neil.
            string safeDomainName = (domainName ?? "").Replace("'", "''''");
            string qry = "exec tb_systemuser_list_g @Filter='DomainName = ''" + safeDomainName + "''' ,@Fields='SystemUserId,FirstName,LastName,Matricola,FullName,Email'";
            System.Data.DataSet ds = manager.QryExecute(qry, null, null, 0);
            // Only Tables[0] is examined; when several users share the domain name, only the first
            // row is used.
            if (ds.Tables[0].Rows.Count > 0)
            {

                user = new SystemUser() {
                    SystemUserId = new Guid(ds.Tables[0].Rows[0]["SystemUserId"].ToString()),
                    DomainName = domainName,                    
                    Matricola = ds.Tables[0].Rows[0]["Matricola"].ToString(),
                    FirstName = ds.Tables[0].Rows[0]["FirstName"].ToString(),
                    LastName = ds.Tables[0].Rows[0]["LastName"].ToString(),
                    FullName = ds.Tables[0].Rows[0]["FullName"].ToString(),
                    Email = ds.Tables[0].Rows[0]["Email"].ToString()
                };
            }
            else {
                // Thrown instead of returning null, so a normal return always carries a populated
                // user.
                throw new ArgumentException(string.Format("No user is found using domainname '{0}'", domainName)); 
            }

            return user;

        }

        #endregion


        #endregion


        /// <summary>
        /// A log4net logger named after the declaring type. GetCurrentMethod() runs in the static
        /// initializer, whose declaring type is Utilities.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger
            (MethodBase.GetCurrentMethod().DeclaringType);

    }
}

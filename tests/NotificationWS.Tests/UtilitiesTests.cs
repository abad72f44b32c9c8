/*
 * Checks the Utilities helpers against the database that StandIn starts. Each test writes through
 * an Integrate, Create or Set method and reads back through the matching list method or directly
 * with DataManager. The cases cover app settings, dictionary entries, layout elements with their
 * extra attributes, page modules, truncation in the error log and user lookup. The database
 * persists for the whole collection, so each test uses its own keys, entities or module names and
 * filters its reads by them.
 */
using System;
using System.Data;
using System.Linq;
using System.Xml;
using Xunit;

namespace NotificationWS.Tests
{
    /// <summary>
    /// Shares the StandIn fixture with ServiceTests and runs one test at a time with it.
    /// </summary>
    [Collection("stand-in")]
    public class UtilitiesTests
    {
        private readonly Utilities utilities = new Utilities();

        /// <summary>
        /// Binds one named parameter and returns the rows of the first table; a null value is sent
        /// as DBNull.
        /// </summary>
        private static DataRowCollection Query(string Query, string ParameterName, object ParameterValue)
        {
            return new DataManager().QryExecute(Query, new[] { ParameterName }, new[] { ParameterValue }, 0).Tables[0].Rows;
        }

        /// <summary>
        /// Parses the XML text and returns the attributes of its root element, the form that
        /// CreateCrmLayoutElement takes.
        /// </summary>
        private static XmlAttributeCollection Attributes(string Xml)
        {
            var document = new XmlDocument();
            document.LoadXml(Xml);
            return document.DocumentElement.Attributes;
        }

        [Fact]
        public void AppSettingsAreIntegratedByKeyAndListedWithAFilter()
        {
            utilities.IntegrateAppSettings("MailServer", "smtp1", "outgoing mail", "Mail");
            // The description and module arguments may be left out, as here.
            utilities.IntegrateAppSettings("PageSize", "20");

            DataRowCollection rows = utilities.GetAppSettingsListG("AppKey, AppValue", "AppKey = 'MailServer'").Tables["result"].Rows;
            Assert.Equal("smtp1", Assert.Single(rows.Cast<DataRow>())["AppValue"]);

            // A second call with the same key changes the value instead of adding a row, so the
            // list still holds one MailServer row, now "smtp2".
            utilities.IntegrateAppSettings("MailServer", "smtp2");
            // An empty field list still returns the AppValue column.
            rows = utilities.GetAppSettingsListG("", "AppKey = 'MailServer'").Tables["result"].Rows;
            Assert.Equal("smtp2", Assert.Single(rows.Cast<DataRow>())["AppValue"]);
        }

        [Fact]
        public void DictionaryEntriesAreListedAndFilteredByLayoutElement()
        {
            utilities.IntegrateDictionary("lbl_city", "it", "Citta", "CIT", "Ci", "Registry");
            utilities.IntegrateDictionary("lbl_zip", "it", "CAP", "CAP", "Ca");

            // Other tests may have added entries, so presence is checked with Contains rather than
            // with a count.
            DataRow[] entries = utilities.GetDictionaryListG("", "Lang = 'it'", "Key").Tables["dictionaryentries"].Rows.Cast<DataRow>().ToArray();
            Assert.Contains(entries, entry => "lbl_city".Equals(entry["Key"]) && "Citta".Equals(entry["Value"]) && "Registry".Equals(entry["Module"]));
            Assert.Contains(entries, entry => "lbl_zip".Equals(entry["Key"]));

            string id = utilities.CreateCrmLayoutElement("account", Attributes("<e ElementName='lbl_city' />"), "tests");
            utilities.CreateCrmLayoutElement("account", Attributes("<e ElementName='lbl_zip' />"), "tests");
            // Filtering by the id of the lbl_city element returns only the entry whose Key equals
            // that element's ElementName, and not lbl_zip.
            DataRowCollection filtered = utilities.GetDictionaryListGFilter("", "", id, "", "", "").Tables["dictionaryentries"].Rows;
            Assert.Equal("lbl_city", Assert.Single(filtered.Cast<DataRow>())["Key"]);
        }

        [Fact]
        public void LayoutElementsAreCreatedListedAndDeleted()
        {
            string id = utilities.CreateCrmLayoutElement("contact", Attributes(
                "<e ElementName='lbl_phone' Security='all' Environment='crm' SortOrder='3' IsDefault='1' IsDisabled='false' Width='120' Color='red' />"), "tests");

            DataRow element = Assert.Single(utilities.GetCrmLayoutElementListG("", "Entity = 'contact'").Tables["nodelist"].Rows.Cast<DataRow>());
            Assert.Equal(id, element["CrmLayoutElementId"].ToString());
            Assert.Equal("lbl_phone", element["ElementName"]);
            Assert.Equal(3, Convert.ToInt32(element["SortOrder"]));
            Assert.False(Convert.ToBoolean(element["IsDisabled"]));
            // Only Width and Color land in tb_crm_layout_config_attr, in document order by rowid;
            // ElementName, Security, Environment, SortOrder, IsDefault and IsDisabled are not
            // stored there.
            Assert.Equal(new[] { "Width=120", "Color=red" }, Query(
                "SELECT Name, Value FROM tb_crm_layout_config_attr WHERE CrmLayoutElementId = @Id ORDER BY rowid", "@Id", id)
                .Cast<DataRow>().Select(attribute => attribute["Name"] + "=" + attribute["Value"]));

            // Deleting by filter also removes the elements' extra attributes, as the next two
            // asserts check.
            utilities.DeleteCrmLayoutElementFilter("Entity = 'contact'", "tests");
            Assert.Empty(utilities.GetCrmLayoutElementListG("", "Entity = 'contact'").Tables["nodelist"].Rows);
            Assert.Empty(Query("SELECT Name FROM tb_crm_layout_config_attr WHERE CrmLayoutElementId = @Id", "@Id", id));

            // With a fifth argument that is not a GUID, the call returns the empty string instead
            // of an id.
            Assert.Equal("", utilities.CreateCrmLayoutElement("contact", Attributes("<e ElementName='lbl_fax' />"), "tests", "not-a-guid"));
        }

        [Fact]
        public void PageModulesAreFoundByPattern()
        {
            utilities.IntegratePageModule("/orders/%", "Orders", "/common");

            Assert.Equal("Orders", Assert.Single(utilities.GetPageModuleListG("ModuleName", "PagePattern = '/orders/%'").Tables["dictionaryentries"].Rows.Cast<DataRow>())["ModuleName"]);
            // "/orders/edit.aspx" matches the pattern "/orders/%" and yields its module name,
            // while "/invoices/list.aspx" matches no pattern and yields "".
            Assert.Equal("Orders", utilities.GetCrmPageModule("/orders/edit.aspx"));
            Assert.Equal("", utilities.GetCrmPageModule("/invoices/list.aspx"));
        }

        [Fact]
        public void SetLogErrorKeepsUpTo1000CharactersAndTrimsTheMiddleOfLongerTexts()
        {
            string shortText = new string('s', 1000);
            // 600 + 400 + 600 gives 1600 characters, so the middle part shows where the cut falls.
            string longText = new string('a', 600) + new string('m', 400) + new string('z', 600);

            utilities.SetLogError("ShortError", shortText);
            utilities.SetLogError("LongError", longText);

            string query = "SELECT Description FROM tb_log_error WHERE Module = @Module";
            Assert.Equal(shortText, Query(query, "@Module", "ShortError")[0]["Description"]);
            // A text over 1000 characters keeps its first 495 and last 500 characters joined by "
            // ... ", which makes 495 + 5 + 500 = 1000; Substring(1100) of 1600 characters is the
            // last 500.
            Assert.Equal(longText.Substring(0, 495) + " ... " + longText.Substring(1100), Query(query, "@Module", "LongError")[0]["Description"]);
        }

        [Fact]
        public void GetSystemUserFindsAUserByDomainName()
        {
            Guid id = StandIn.AddUser("DOMAIN\\mrossi", "Mario");
            // The apostrophe checks that a name with a quote is still found.
            StandIn.AddUser("DOMAIN\\o'brien", "Sean");

            SystemUser user = Utilities.GetSystemUser("DOMAIN\\mrossi");
            Assert.Equal(id, user.SystemUserId);
            Assert.Equal("Mario", user.FirstName);
            Assert.Equal("user@example.org", user.Email);
            Assert.Equal("Sean", Utilities.GetSystemUser("DOMAIN\\o'brien").FirstName);
            // An unknown domain name throws ArgumentException rather than returning null.
            Assert.Throws<ArgumentException>(() => Utilities.GetSystemUser("DOMAIN\\nobody"));
        }
    }
}

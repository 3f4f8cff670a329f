/*
 * Drives the host process against a fresh farm that holds a Regions, Countries and Cities lookup
 * chain, a self-referencing Areas list and a Trips list, then checks the required checkbox and
 * multi-level select fields through their list forms and field editor pages. Each test builds its
 * own farm with Site(), posts form fields through HostRun.Run, and reads the saved result back
 * from farm.xml with List and Property, so no state is shared between tests. The last test loads
 * the same farm in-process through the object model to call the multi-level select field's path
 * and lookup methods directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace Solutions.Tests
{
    // Parts 031 and 033: custom field types on the list forms of the host and in their field editors.
    public class FieldTypeTests
    {
        /// <summary>
        /// The Trips list's ID, used both in the farm XML and as the List query parameter of the
        /// field editor pages.
        /// </summary>
        const string Trips = "11111111-0000-0000-0000-000000000004";
        /// <summary>
        /// Name prefix of the Places tree's checkboxes. The suffix gives the node's position by
        /// level, so 0_0_0 is the first city under the first country under the first region
        /// (Amsterdam), and 1_0_0 is Tokyo.
        /// </summary>
        const string Tree = "Fields_ctl01_ctl00_TreeView1_cs_";

        // Regions <- Countries <- Cities, each looking up its parent; Areas looks itself up; Trips has a multi-level select over Cities and a required checkbox.
        static HostRun Site()
        {
            // Lookup values use the id;#title form. The Cities lookup names its parent list by ID
            // in braces, while the others name it by title, so both ways of naming the target list
            // are exercised.
            return new HostRun("<WebApplication Id='" + Guid.NewGuid() + "' Url='http://localhost/'><IisSettings Zone='Default' Path='web' />"
                + "<Site Id='" + Guid.NewGuid() + "' Url='/'><Web Id='" + Guid.NewGuid() + "' Url='/'>"
                + "<List Id='11111111-0000-0000-0000-000000000001' Title='Regions' Url='Lists/Regions'><Field Name='Title' />" + Item(1, "Europe") + Item(2, "Asia") + "</List>"
                + "<List Id='11111111-0000-0000-0000-000000000002' Title='Countries' Url='Lists/Countries'><Field Name='Title' /><Field Name='Region' Type='Lookup' List='Regions' />"
                + Item(1, "Netherlands", "Region", "1;#Europe") + Item(2, "Japan", "Region", "2;#Asia") + "</List>"
                + "<List Id='11111111-0000-0000-0000-000000000003' Title='Cities' Url='Lists/Cities'><Field Name='Title' /><Field Name='Country' Type='Lookup' List='{11111111-0000-0000-0000-000000000002}' />"
                + Item(1, "Amsterdam", "Country", "1;#Netherlands") + Item(2, "Utrecht", "Country", "1;#Netherlands") + Item(3, "Tokyo", "Country", "2;#Japan") + "</List>"
                + "<List Id='11111111-0000-0000-0000-000000000005' Title='Areas' Url='Lists/Areas'><Field Name='Title' /><Field Name='Parent' Type='Lookup' List='Areas' />"
                + Item(1, "Europe") + Item(2, "Benelux", "Parent", "1;#Europe") + Item(3, "Netherlands", "Parent", "2;#Benelux") + "</List>"
                + "<List Id='" + Trips + "' Title='Trips' Url='Lists/Trips'><Field Name='Title' />"
                + "<Field Name='Places' Type='MultiLevelSelect'><Property Name='ListUrl'>/Lists/Cities</Property></Field>"
                + "<Field Name='Agree' Type='RequiredCheckbox'><Property Name='Text'>I agree</Property><Property Name='ErrorMessage'>Please agree</Property></Field>"
                + "</List></Web></Site></WebApplication>");
        }

        static string Item(int id, string title, string lookup = null, string value = null)
        {
            return "<Item ID='" + id + "'><Value Name='Title'>" + title + "</Value>" + (lookup == null ? "" : "<Value Name='" + lookup + "'>" + value + "</Value>") + "</Item>";
        }

        static XElement List(HostRun host, string title)
        {
            // Parses farm.xml afresh on each call, so it shows what the last host run saved.
            // Single throws if no list, or more than one, has that title.
            return XElement.Parse(host.Farm).Descendants("List").Single(l => (string)l.Attribute("Title") == title);
        }

        static string Property(HostRun host, string field, string name)
        {
            // Looks only in the Trips list and throws if the field or the property is missing, so
            // an editor that did not store a property fails the assertion.
            return List(host, "Trips").Elements("Field").Single(f => (string)f.Attribute("Name") == field).Elements("Property").Single(p => (string)p.Attribute("Name") == name).Value;
        }

        [Fact]
        public void RequiredCheckboxMustBeTickedToSave()
        {
            HostRun host = Site();
            // The form's controls follow the list's field order: ctl00 is Title, ctl01 the Places
            // tree and ctl02 the Agree checkbox.
            string form = "http://localhost/Lists/Trips/NewForm.aspx";
            string shown = host.Run("get", form);
            Assert.Contains("<input id=\"Fields_ctl02_Checkbox\" type=\"checkbox\" name=\"Fields$ctl02$Checkbox\" /><label for=\"Fields_ctl02_Checkbox\">I agree</label>", shown);
            // The error text is already in the page on the first load, but hidden.
            Assert.Contains("style=\"visibility:hidden;color:Red;\">Please agree</span>", shown);

            // Saving with a title but no tick must show the validator's message and leave the list
            // empty. The later post with Checkbox=on is the one that redirects and creates item 1.
            Assert.Contains("class=\"ms-formvalidation\" style=\"color:Red;\">Please agree</span>", host.Run("post", form, "Fields$ctl00$TextField=Trip", "Save=Save"));
            Assert.Empty(List(host, "Trips").Elements("Item"));
            Assert.Contains("Location: /Lists/Trips/AllItems.aspx", host.Run("post", form, "Fields$ctl00$TextField=Trip", "Fields$ctl02$Checkbox=on", "Save=Save"));
            Assert.Equal("Trip", List(host, "Trips").Element("Item").Elements("Value").Single(v => (string)v.Attribute("Name") == "Title").Value);
            Assert.Contains("<label for=\"Fields_ctl02_Checkbox\">I agree</label>", host.Run("get", "http://localhost/Lists/Trips/EditForm.aspx?ID=1"));
        }

        [Fact]
        public void RequiredCheckboxEditorSetsTextAndErrorMessage()
        {
            HostRun host = Site();
            // The field editor page finds the field by the list's ID and the field's internal
            // name.
            string edit = "http://localhost/_layouts/FldEditEx.aspx?List=" + Trips + "&Field=Agree";
            Assert.Contains("value=\"I agree\" name=\"FieldEditor$tbText\"", host.Run("get", edit));
            // Posting the editor's two text boxes writes them back as the field's Text and
            // ErrorMessage properties, and the new form shows the new label straight away.
            Assert.Contains("<span id=\"Status\">Saved.</span>", host.Run("post", edit, "FieldEditor$tbText=Yes, I do", "FieldEditor$tbErrorMessage=Tick it", "Save=OK"));
            Assert.Equal("Yes, I do", Property(host, "Agree", "Text"));
            Assert.Equal("Tick it", Property(host, "Agree", "ErrorMessage"));
            Assert.Contains(">Yes, I do</label>", host.Run("get", "http://localhost/Lists/Trips/NewForm.aspx"));

            // FldNewEx.aspx adds a new field of the given type, named by DisplayName, using the
            // same editor controls.
            host.Run("post", "http://localhost/_layouts/FldNewEx.aspx?List=" + Trips + "&FieldType=RequiredCheckbox", "DisplayName=Terms", "FieldEditor$tbText=Accept terms", "FieldEditor$tbErrorMessage=Accept them", "Save=OK");
            Assert.Equal("Accept terms", Property(host, "Terms", "Text"));
            Assert.Equal("Accept them", Property(host, "Terms", "ErrorMessage"));
        }

        [Fact]
        public void MultiLevelSelectKeepsTheTickedItems()
        {
            HostRun host = Site();
            // Ticks Amsterdam (0_0_0) and Tokyo (1_0_0), plus the required checkbox, without which
            // the save would fail.
            string added = host.Run("post", "http://localhost/Lists/Trips/NewForm.aspx", "Fields$ctl00$TextField=Trip", Tree + "0_0_0=on", Tree + "1_0_0=on", "Fields$ctl02$Checkbox=on", "Save=Save");
            Assert.Contains("Location: /Lists/Trips/AllItems.aspx", added);
            // Only the ticked leaves are stored, one line each, naming the Cities list and the
            // item's ID: 1 for Amsterdam and 3 for Tokyo.
            Assert.Equal("Lists/Cities/1_.000\nLists/Cities/3_.000", List(host, "Trips").Element("Item").Elements("Value").Single(v => (string)v.Attribute("Name") == "Places").Value);

            string edit = host.Run("get", "http://localhost/Lists/Trips/EditForm.aspx?ID=1");
            // A parent node such as Europe renders unticked even when a child of it is ticked, and
            // the page ends with a call to Update for this tree's ID.
            Assert.Contains("<input name=\"" + Tree + "0\" type=\"checkbox\" /><span id=\"Fields_ctl01_ctl00_TreeView1_0_txt\" class=\"Fields_ctl01_ctl00_TreeView1_0\">Europe</span>", edit);
            Assert.Contains("<input name=\"" + Tree + "0_0_0\" type=\"checkbox\" checked=\"checked\" /><span id=\"Fields_ctl01_ctl00_TreeView1_0_0_0_txt\" class=\"Fields_ctl01_ctl00_TreeView1_0\">Amsterdam</span>", edit);
            Assert.Contains("<input name=\"" + Tree + "0_0_1\" type=\"checkbox\" /><span id=\"Fields_ctl01_ctl00_TreeView1_0_0_1_txt\" class=\"Fields_ctl01_ctl00_TreeView1_0\">Utrecht</span>", edit);
            Assert.Contains("<script language=javascript>Update('Fields_ctl01_ctl00_TreeView1');</script>", edit);

            // The edit post ticks only Utrecht, so the saved selection replaces the old one: the
            // display form shows Utrecht ticked and Tokyo no longer ticked.
            host.Run("post", "http://localhost/Lists/Trips/EditForm.aspx?ID=1", Tree + "0_0_1=on", "Fields$ctl02$Checkbox=on", "Save=Save");
            string display = host.Run("get", "http://localhost/Lists/Trips/DispForm.aspx?ID=1");
            Assert.Contains("<input name=\"" + Tree + "0_0_1\" type=\"checkbox\" checked=\"checked\" />", display);
            Assert.Contains("<input name=\"" + Tree + "1_0_0\" type=\"checkbox\" />", display);
        }

        [Fact]
        public void MultiLevelSelectEditorPicksTheLeafList()
        {
            HostRun host = Site();
            string edit = "http://localhost/_layouts/FldEditEx.aspx?List=" + Trips + "&Field=Places";
            // The editor shows the ListUrl property in a plain text box.
            Assert.Contains("<input type=\"text\" name=\"FieldEditor$ausList\" value=\"/Lists/Cities\" />", host.Run("get", edit));
            // A posted view page URL is cut back to the list's URL before it is stored. With
            // Countries as the list, the tree no longer reaches the cities, so Amsterdam drops out
            // of the form.
            host.Run("post", edit, "FieldEditor$ausList=/Lists/Countries/AllItems.aspx", "Save=OK");
            Assert.Equal("/Lists/Countries", Property(host, "Places", "ListUrl"));
            Assert.DoesNotContain(">Amsterdam</span>", host.Run("get", "http://localhost/Lists/Trips/NewForm.aspx"));
            // An unknown list gets an error message and leaves the stored ListUrl unchanged.
            Assert.Contains("Is the list &quot;/Lists/Nothing&quot; valid and/or accessible?", host.Run("post", edit, "FieldEditor$ausList=/Lists/Nothing", "Save=OK"));
            Assert.Equal("/Lists/Countries", Property(host, "Places", "ListUrl"));

            // Areas looks itself up, so its whole tree is built from one list: Europe, then
            // Benelux, then Netherlands at 0_0_0.
            host.Run("post", edit, "FieldEditor$ausList=/Lists/Areas/AllItems.aspx", "Save=OK");
            Assert.Contains("<span id=\"Fields_ctl01_ctl00_TreeView1_0_0_0_txt\" class=\"Fields_ctl01_ctl00_TreeView1_0\">Netherlands</span>", host.Run("get", "http://localhost/Lists/Trips/NewForm.aspx"));
        }

        [Fact]
        public void MultiLevelSelectCallsReturnThePathsOfTheHierarchy()
        {
            HostRun host = Site();
            // The object model runs in-process here, so it needs the hive folder beside the test
            // assembly and opens the farm.xml that this host wrote.
            Environment.SetEnvironmentVariable("SHAREPOINT_HIVE", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hive"));
            SPFarm.Open(Path.Combine(host.Folder, "farm.xml"));
            SPSite site = new SPSite("http://localhost/");
            SPWeb web = site.RootWeb;
            MultiLevelSelectField.MultiLevelSelectField field = (MultiLevelSelectField.MultiLevelSelectField)web.Lists["Trips"].Fields["Places"];

            // GetPathsDown lists the path of every leaf under Europe and then Europe itself.
            // GetPathsUp lists Tokyo's ancestors from the top down, ending with Tokyo.
            Assert.Equal(new[] { "Europe/Netherlands/Amsterdam", "Europe/Netherlands/Utrecht", "Europe" }, field.GetPathsDown(web.Lists["Regions"].GetItemById(1), "/"));
            Assert.Equal(new[] { "Asia", "Asia/Japan", "Asia/Japan/Tokyo" }, field.GetPathsUp(web.Lists["Cities"].GetItemById(3), "/"));
            // FindValue matches a title at any level of the hierarchy, a country as well as a
            // city, and returns null when nothing matches.
            Assert.Equal("Japan", field.FindValue(site, "Japan").Title);
            Assert.Equal("Tokyo", field.FindValue(site, "Tokyo").Title);
            Assert.Null(field.FindValue(site, "Atlantis"));
            // A stored value of two lines parses back to its items, and ToText joins their titles
            // with a semicolon.
            Assert.Equal("Amsterdam;Tokyo", ((MultiLevelSelectField.MultiLevelSelectFieldValue)field.GetFieldValue("Lists/Cities/1_.000\nLists/Cities/3_.000")).ToText(site));

            // After Update, ListUrl is kept as a URL value whose Url is the list's URL. Pointing
            // ListUrl at the self-referencing Areas list still finds nothing for an unknown title.
            field.Required = true;
            field.Update();
            Assert.Equal("/Lists/Cities", ((SPFieldUrlValue)field.GetCustomProperty("ListUrl")).Url);
            field.ListUrl = "/Lists/Areas";
            Assert.Null(field.FindValue(site, "Atlantis"));
        }
    }
}

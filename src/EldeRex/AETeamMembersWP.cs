/*
 * Renders a configurable directory of user profiles as a SharePoint web part by filling an HTML
 * template once per profile. CreateChildControls reads options from the Options property or the
 * query string, works out cache keys and builds the search box and pager controls. OnPreRender
 * then loads the template, resolves group members into GroupMemberNames, reads profiles into a
 * DataTable, sorts and filters it, and concatenates HTML into the lit field. RenderContents writes
 * the header, the child controls, lit, the footer and a style block. The instance fields carry
 * state between these stages, so the lifecycle order matters, and group lists, profile lists and
 * finished HTML can each be held in the ASP.NET cache under keys built from uniqueWebpartID.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.IO;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

using Microsoft.Office.Server.UserProfiles;
using System.Text.RegularExpressions;

namespace EldeRex
{
    /// <summary>
    /// The part is also a connection endpoint in two ways. It consumes one field value, which goes
    /// into myField and is substituted for {filter}. It also provides itself as an
    /// ITransformableFilterValues source whose only value is the accountname query-string
    /// parameter.
    /// </summary>
    public class AETeamMembers : System.Web.UI.WebControls.WebParts.WebPart, Microsoft.SharePoint.WebPartPages.ITransformableFilterValues
    {
        /// <summary>
        /// Backing fields for the personalizable properties. The per-request copies further down
        /// (template, cacheDuration, nbrColumns, propertyFilter and others) start from these and
        /// may then be replaced by query-string parameters, so rendering code should read the
        /// per-request copy where one exists.
        /// </summary>
        protected string _SiteName= "";
        protected string _Template = "";
        protected string _SortBy = "";
        protected string _PropertyFilter="";
        protected string _GroupFilter = "";
        /// <summary>
        /// Zero turns paging off, because paging is set from _PageSize &gt; 0. A positive value is
        /// the number of rows per page and the divisor for the page count shown in RenderContents.
        /// </summary>
        protected int _PageSize = 0;
        /// <summary>
        /// A positive value wraps each item in a table cell and the whole result in a container
        /// table. Zero writes the items one after another with no table, which also means the
        /// finished HTML is never put in the HTML cache.
        /// </summary>
        protected int _NbrColumns = 1;
        protected bool _SearchBox = false;
        protected bool _UseThumbnails = true;
        protected string _DefaultThumbnail = "";
        protected string _HeaderText = "";
        protected string _FooterText = "";
        protected string _CSSstyle = "";
        /// <summary>
        /// Cache lifetime in minutes, used only when the AETM_CacheDuration app setting is empty; a
        /// cache query parameter overrides both. When the final value is 0, nothing is read from or
        /// written to any of the group, profile or HTML caches.
        /// </summary>
        protected int _CacheDuration = 0;
        protected string _Options = "";
        protected string _LicenseKey = "";
        /// <summary>
        /// Stays at DateTime.MinValue until the first OnPreRender that reaches the license stage,
        /// which sets it to the current time. The evaluation countdown subtracts it from now, so it
        /// only counts correctly once that value has been persisted.
        /// </summary>
        protected DateTime _InstallDate;

        /// <summary>
        /// License status text. RenderContents writes it below the output whenever it is non-empty,
        /// and the evaluation notice is appended to it when no check set Licensed.
        /// </summary>
        private string lic = "";
        /// <summary>
        /// Accumulated output. OnPreRender appends row HTML, error messages and status text and may
        /// wrap it all in a table; RenderContents appends a script block and writes it. When cached
        /// HTML is served, this value is replaced wholesale from the cache.
        /// </summary>
        private string lit = "";
        /// <summary>
        /// Has one column per distinct property name collected from the template, the property
        /// filter and the sort expression, and one row per profile that passes the group check. Its
        /// DefaultView carries the sort and row filter used for output.
        /// </summary>
        private System.Data.DataTable myTable;
        ArrayList ColumnNames = new System.Collections.ArrayList();
        /// <summary>
        /// Turns on diagnostic text in dmp. It is set by an AEtrace query parameter or by the trace
        /// option; options are parsed after the parameter, so the option wins when both are
        /// present.
        /// </summary>
        private bool trace = false;
        /// <summary>
        /// Major farm build version, read in OnLoad and again in CreateChildControls. Version 15
        /// and above selects the newer layouts paths, the newer presence markup and the
        /// dialog-loading script.
        /// </summary>
        private int SPVersion = 0;
        /// <summary>
        /// Stays 0 unless the profile stage fails: 1 for an unknown property name, 2 for other
        /// profile errors, 3 when the elevation call itself throws. Any non-zero value stops
        /// OnPreRender from wrapping the output in a table and caching it.
        /// </summary>
        private int errCode = 0;
        /// <summary>
        /// Set by a /claims suffix on the group filter. It makes ResolveGroup look up domain groups
        /// by display name even on farms below version 15.
        /// </summary>
        private bool useClaims = false;
        /// <summary>
        /// Static, so every instance in the application domain shares one value. The license stage
        /// writes the evaluation or key status into it.
        /// </summary>
        public static string licenseInfo = "";
        string AESDImagePath = "";
        /// <summary>
        /// Random number below 999999, used in the ids of presence images so that two parts on one
        /// page produce different ids.
        /// </summary>
        int teamDirectoryInstanceID = 0;
        /// <summary>
        /// True when the AEdisabled=1 query parameter is present or the title ends with /disabled.
        /// Each later stage then returns at once.
        /// </summary>
        bool isDisabled = false;
        /// <summary>
        /// Lower-cased login names that pass the group filter. The group resolution in OnPreRender
        /// and ResolveGroup fill it, or it is replaced by the list held in the group cache; the
        /// profile loop compares each account name against it.
        /// </summary>
        ArrayList GroupMemberNames = new System.Collections.ArrayList();
        /// <summary>
        /// Per-request row filter, taken from the PropertyFilter property or the filter query
        /// parameter, with any /search= part split off into profileSearch.
        /// </summary>
        string propertyFilter = "";
        /// <summary>
        /// Text passed to the profile search. It comes from the aesearch parameter, the /search=
        /// part of the filter or the search box, and it becomes part of the profile cache key.
        /// </summary>
        string profileSearch = "";
        /// <summary>
        /// Trace buffer of HTML fragments. RenderContents writes it only for site administrators
        /// when trace is on, after encoding everything except the li, br and b tags.
        /// </summary>
        string dmp = "";
        string cssStyle = "";
        /// <summary>
        /// Set by the htmlcache=1 option; allows the wrapped table HTML to be stored under
        /// htmlCacheKey.
        /// </summary>
        bool htmlCacheEnabled = false;
        /// <summary>
        /// Cleared by groupcache=0, which forces group members to be resolved on every request even
        /// when cacheDuration is positive.
        /// </summary>
        bool groupCacheEnabled = true;
        /// <summary>
        /// Worked out in CreateChildControls. When true, CreateChildControls stops before building
        /// controls, OnPreRender does nothing and RenderContents writes the cached HTML instead.
        /// </summary>
        bool htmlCacheActive = false;

        /// <summary>
        /// AccountNames and AccountFullNames are parallel lists read at the same index. Each
        /// profile with an account name adds its lower-cased name here and its first and last name
        /// to the other list, so Manager and Assistant values can be shown as names.
        /// </summary>
        ArrayList AccountNames = new System.Collections.ArrayList();
        ArrayList AccountFullNames = new System.Collections.ArrayList();

        /// <summary>
        /// Inline CSS from the headercss option, attribute-encoded. It is used both in the table
        /// header row and in the paragraph header.
        /// </summary>
        string headerCss = "";
        string htmlCacheKey = "";
        /// <summary>
        /// Upper bound on items from the maxitems option. Zero means no limit beyond the fixed 9999
        /// cap used in the output loop.
        /// </summary>
        int maxItems = 0;
        /// <summary>
        /// Set by getmemberprofiles=1. Profiles are then fetched one by one for the resolved group
        /// members instead of enumerating all profiles, and the later group check is skipped.
        /// </summary>
        bool getMemberProfiles = false;
        /// <summary>
        /// Cleared by the AESD_Presence app setting or by aepresence=0; a Presence column then
        /// renders as empty text.
        /// </summary>
        bool presenceEnabled = true;
        /// <summary>
        /// Set by a /siteusers suffix on the group filter. ResolveGroup then searches the root
        /// web's site users instead of the current web's users.
        /// </summary>
        bool useSiteUsers = false;
        bool isFilterProviderConnected = false;
        /// <summary>
        /// Key part for all three caches, so two parts on the same page and URL differ by control
        /// ID. It is built in CreateChildControls without any query string.
        /// </summary>
        string uniqueWebpartID = "";
        /// <summary>
        /// True when a wp query parameter is present. It switches to the tile template, the tile
        /// detail page and the tile-specific license and footer handling.
        /// </summary>
        bool isTile = false;
        /// <summary>
        /// True when an ifr query parameter is present. OnLoad then stops early, the parameter
        /// becomes the cache key part, and RenderContents adds a script that resizes the parent
        /// iframe.
        /// </summary>
        bool isSPFx = false;
        /// <summary>
        /// From the testuser option. It replaces the account name of the first profile during the
        /// suppress-domain group check, with ¦ turned into |.
        /// </summary>
        string testUser = "";
        /// <summary>
        /// From the AESD_Cache app setting or the globalcache option. The value 1 makes all parts
        /// share one profile cache key.
        /// </summary>
        string cacheSetting = "";
        /// <summary>
        /// AEtrace level: values 2 to 9 stop CreateChildControls, 2 to 49 stop OnPreRender and 2 to
        /// 79 stop RenderContents. For example, AEtrace=60 builds controls and data but writes
        /// nothing, while the default 99 or a value of 1 runs every stage.
        /// </summary>
        int aeTrace = 99;
        int nbrColumns = 1;
        string template = "";
        /// <summary>
        /// Base folder for icons. CreateChildControls switches it to the version 15 layouts path
        /// when SPVersion is 15 or more.
        /// </summary>
        string iconPath = "/_layouts/images/EldeRex/";
        bool searchBox = false;
        System.Web.UI.WebControls.TextBox tbox;
        /// <summary>
        /// The pager controls are created here so RenderContents can set their Enabled and Visible
        /// state in every case. They are only added to the control tree when paging is on.
        /// </summary>
        LinkButton prev = new LinkButton();
        LinkButton next = new LinkButton();
        LiteralControl pager = new LiteralControl();
        bool paging = false;
        /// <summary>
        /// Zero-based page index. The pager click handlers read it from hiddenPageNbr, and
        /// OnPreRender uses it to skip the rows of earlier pages.
        /// </summary>
        int pageNbr = 0;
        string pagerStyle = "font:bold 12pt Consolas;text-decoration:none";
        string pagerTextStyle = "";

        /// <summary>
        /// Carries the page index across postbacks. It is created only when paging is on, so the
        /// pager handlers can only run in that case.
        /// </summary>
        HiddenField hiddenPageNbr;
        bool pagerBottom = false;
        int totalItemCount = 0;
        /// <summary>
        /// Set by userphoto=1; picture URLs then go through the site collection's user photo page
        /// instead of the stored URL.
        /// </summary>
        bool userPhotoProxy = false;
        /// <summary>
        /// Template file name passed to the detail page. It is URL-encoded when set by the option
        /// because it is appended to that page's query string.
        /// </summary>
        string detailTemplate = "Template.txt";
        string detailPopupTitle = "Details";
        string detailLink = "open details..";
        int SPBuild = 0;
        int Licensed = 0;
        int cacheDuration = 0;
        /// <summary>
        /// Extra dialog options from the popupsize option. The value starts with a comma so it can
        /// be appended inside the dialog options object.
        /// </summary>
        string popupDimensions = "";
        /// <summary>
        /// From the toprow option; any positive value wraps the first item in a centered top-row
        /// div.
        /// </summary>
        int topLevelItems = 0;
        string secondRowCss = "";
        /// <summary>
        /// From the nextrow option. A positive value N puts items 1 to N in a second-row div and
        /// opens a body-row div after item N.
        /// </summary>
        int secondLevelItems = 0;
        private string _valueField;
        /// <summary>
        /// Value received from a connected field provider through ReceiveField. It is substituted
        /// for {filter} in the group filter and in the property filter.
        /// </summary>
        private string myField = "";
        /// <summary>
        /// The accountname query parameter, read at the start of CreateChildControls and exposed to
        /// filter consumers through ParameterValues.
        /// </summary>
        private string myFilterValue = "";

        /// <summary>
        /// Set the site name
        /// </summary>

        [WebDescription("Enter the name of the site"), Personalizable(), WebBrowsable(true), WebDisplayName("Site Name")]
        public string SiteName
        {
            // Get method 
            get { return _SiteName; }
            // Set method 
            set { _SiteName = value; }
        }

        /// <summary>
        /// Set the template
        /// </summary> 

        System.Web.UI.WebControls.WebParts.IWebPartField myProvider;

        /// <summary>
        /// Callback passed to the provider's GetFieldValue. A null value leaves myField as it was,
        /// so an unconnected or empty provider keeps the empty string.
        /// </summary>
        private void ReceiveField(object objField)
        {
            if (objField != null) { 
                myField = (string)objField;
            }
        }

        /// <summary>
        /// OnPreRender parses this text. Each {Name} or {Name/modifier} placeholder becomes a
        /// profile column and is replaced per row. A value ending in .txt is instead read as a file
        /// name from the layouts images folder.
        /// </summary>
        [WebDisplayName("Field Template"), WebBrowsable(true), WebDescription("Enter the User Profile fields (separated by semicolons) to be displayed"), Personalizable()]
        public string Template
        {
            // Get method 
            get { return _Template; }
            // Set method 
            set { _Template = value; }
        }

        /// <summary>
        /// Set the sort by attribute
        /// </summary> 

        [WebDescription("Enter the name of the User Profile property to be used for sorting"), WebBrowsable(true), WebDisplayName("Sort By"), Personalizable()]
        public string SortBy
        {
            // Get method 
            get { return _SortBy; }
            // Set method 
            set { _SortBy = value; }
        }

        /// <summary>
        /// Set the property filter
        /// </summary> 

        [WebDisplayName("Property Filter"), WebBrowsable(true), Personalizable(), WebDescription("Enter the optional Property Filter expression for filtering")]
        public string PropertyFilter
        {
            // Get method 
            get { return _PropertyFilter; }
            // Set method 
            set { _PropertyFilter = value; }
        }

        /// <summary>
        /// Set the group membership filter
        /// </summary> 

        [Personalizable(), WebBrowsable(true), WebDisplayName("Group Membership Filter"), WebDescription("Enter the optional Sharepoint Group for filtering")]
        public string GroupFilter
        {
            // Get method 
            get { return _GroupFilter; }
            // Set method 
            set { _GroupFilter = value; }
        }

        /// <summary>
        /// Set the nbr of items per page
        /// </summary> 

        [WebBrowsable(true), Personalizable(), WebDisplayName("Items per page"), WebDescription("Enter the number of items per page to enable paging.\nEnter '0' to disable paging")]
        public int PageSize
        {
            // Get method 
            get { return _PageSize; }
            // Set method 
            set { _PageSize = value; }
        }

        /// <summary>
        /// Set the nbr of columns
        /// </summary> 

        [WebDescription("Enter the number of columns. Enter '0' when using a responsive template"), Personalizable(), WebBrowsable(true), WebDisplayName("Number of columns")]
        public int NbrColumns
        {
            // Get method 
            get { return _NbrColumns; }
            // Set method 
            set { _NbrColumns = value; }
        }

        /// <summary>
        /// Enable the search box
        /// </summary> 

        [Personalizable(), WebBrowsable(true), WebDisplayName("Show Search Box"), WebDescription("Display or hide the people searhc box")]
        public bool SearchBox
        {
            // Get method 
            get { return _SearchBox; }
            // Set method 
            set { _SearchBox = value; }
        }

        /// <summary>
        /// Enable the use of SP image thumbnails
        /// </summary> 

        [WebDescription("Use the thumbnail images as generated by Sharepoint"), Personalizable(), WebDisplayName("Use Image Thumbnails"), WebBrowsable(true)]
        public bool UseThumbnails
        {
            // Get method 
            get { return _UseThumbnails; }
            // Set method 
            set { _UseThumbnails = value; }
        }

        /// <summary>
        /// Override the default User image thumbnails with custom one
        /// </summary> 

        [WebBrowsable(true), Personalizable(), WebDescription("Use the default image if no user image is available"), WebDisplayName("Default User Image")]
        public string DefaultThumbnail
        {
            // Get method 
            get { return _DefaultThumbnail; }
            // Set method 
            set { _DefaultThumbnail = value; }
        }

        /// <summary>
        /// Set the header text above the table
        /// </summary> 

        [WebBrowsable(true), WebDescription("Enter the optional header text"), Personalizable(), WebDisplayName("Header Text")]
        public string HeaderText
        {
            // Get method 
            get { return _HeaderText; }
            // Set method 
            set { _HeaderText = value; }
        }

        /// <summary>
        /// Set the footer
        /// </summary> 

        [Personalizable(), WebDisplayName("Footer Text"), WebDescription("Enter the optional footer text"), WebBrowsable(true)]
        public string FooterText
        {
            // Set method 
            set { _FooterText = value; }
            // Get method 
            get { return _FooterText; }
        }

        /// <summary>
        /// Set the CSS Style
        /// </summary> 

        [WebBrowsable(true), WebDisplayName("CSS Style"), WebDescription("Enter the CSS style to apply"), Personalizable()]
        public string CSSstyle
        {
            // Get method 

            get { return _CSSstyle; }
            // Set method 
            set { _CSSstyle = value; }
        }

        /// <summary>
        /// Set the optional cache duration
        /// </summary> 

        [Personalizable(), WebBrowsable(true), WebDescription("Enter the cache retention time in minutes"), WebDisplayName("Cache Retention Time")]
        public int CacheDuration
        {
            // Set method 
            set { _CacheDuration = value; }
            // Get method 
            get { return _CacheDuration; }
        }

        /// <summary>
        /// Extra options
        /// </summary> 

        [WebBrowsable(true), WebDescription("Enter any additional optional web part options as needed"), WebDisplayName("Options"), Personalizable()]
        public string Options
        {
            // Set method 
            set { _Options = value; }
            // Get method 
            get { return _Options; }
        }


        /// <summary>
        /// License key
        /// </summary> 

        [WebDisplayName("License Key"), WebDescription("Enter your Product License Key"), WebBrowsable(true), Personalizable()]
        public string LicenseKey
        {
            // Set method 
            set { _LicenseKey = value; }
            // Get method 
            get { return _LicenseKey; }
        }

        /// <summary>
        /// Install date
        /// </summary> 

        [WebBrowsable(false), WebDisplayName("Install Date"), Personalizable()]
        public DateTime InstallDate
        {
            // Set method 
            set { _InstallDate = value; }
            // Get method 
            get { return _InstallDate; }
        }


        /// <summary>
        /// Receive connection method
        /// </summary> 

        [ConnectionConsumer("Field")]
        public void SetConnectionInterface(IWebPartField provider)
        {
            // The value arrives through ReceiveField. Only a value received before OnPreRender
            // reads myField affects the group and property filters.
            myProvider = provider;
            provider.GetFieldValue(new FieldCallback(ReceiveField));
        }


        /// <summary>
        /// These three settings tell filter consumers that this provider sends one value, never an
        /// all-values choice, and that an empty value is allowed, which covers requests without an
        /// accountname parameter.
        /// </summary>
        public bool AllowAllValue
        {
            get { return false; }
        }

        public bool AllowEmptyValue
        {
            get { return true; }
        }

        public bool AllowMultipleValues
        {
            get { return false; }
        }

        /// <summary>
        /// Returns the configured parameter name when _valueField holds text, otherwise a fixed
        /// name. Each read also appends a trace entry.
        /// </summary>
        public string ParameterName
        {
            get {
                if (_valueField!=null && _valueField.Length >0)
                {
                    dmp += "<li>Filter Get Value=" ;
                    dmp += _valueField;
                    return _valueField;
                }
                else
                {
                    dmp += "<li>Filter Get Value";
                    return "Team Members Filter Value";
                }
                }
        }


        /// <summary>
        /// Marks the provider connection as used and calls EnsureChildControls, so myFilterValue
        /// has been read from the query string even when a consumer asks before the lifecycle has
        /// run CreateChildControls. The result always has exactly one element, which may be empty.
        /// </summary>
        public ReadOnlyCollection<string> ParameterValues
        {
            get {
                dmp += "<li>Filter parameter Values Entry";
                isFilterProviderConnected = true;
                EnsureChildControls();
                string[] myFilterValues = new string[] { myFilterValue };
                dmp += "<li>Filter parameter Values=" + myFilterValue ;
                return new ReadOnlyCollection<string>(myFilterValues); }
        }

        /// <summary>
        /// Provider endpoint. It returns this instance, so consumers read AllowAllValue,
        /// ParameterName and ParameterValues directly from the part.
        /// </summary>
        [ConnectionProvider("Team Members Filter", "ITransformableFilterValues", AllowsMultipleConnections = true)]
        public Microsoft.SharePoint.WebPartPages.ITransformableFilterValues SetConnectionInterface()
        {
            dmp += "<li>Filter set connection interface";
            return this;
        }

        /// <summary>
        /// Supplies a single editor part whose ID is derived from this part's ID, so the ID is
        /// unique per part on the page.
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            ArrayList editorParts = new ArrayList();
            MyEditor editorPart1 = new MyEditor();
            editorPart1.ID = this.ID + "_editorPart";
            editorParts.Add(editorPart1);
            return new EditorPartCollection(editorParts);

        }

        /// <summary>
        /// Postback handler for the previous link. pageNbr starts at 0 on each request, so it first
        /// reloads the index from the hidden field. It then steps back while keeping the index at 0
        /// or above and stores it again. The handler runs before OnPreRender, so the new index is
        /// used for row skipping.
        /// </summary>
        private void PagerPrev_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(hiddenPageNbr.Value))
            {
                pageNbr = int.Parse(hiddenPageNbr.Value);
            }
            if (pageNbr > 0)
            {
                pageNbr -= 1;
                hiddenPageNbr.Value = pageNbr.ToString();
            }
        }

        /// <summary>
        /// Postback handler for the next link. It has no upper bound of its own; RenderContents
        /// disables the link once the last page is shown.
        /// </summary>
        private void PagerNext_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(hiddenPageNbr.Value))
            {
                pageNbr = int.Parse(hiddenPageNbr.Value);
            }
                pageNbr += 1;
                hiddenPageNbr.Value = pageNbr.ToString();

        }


        /// <summary>
        /// Stops for disabled parts and for iframe requests. Otherwise, on farms of major version
        /// 14 or lower, it may force an IE10 document mode.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Repeats the disabled test used by CreateChildControls, because OnLoad does not read
            // isDisabled.
            if (this.Page.Request.QueryString["AEdisabled"] == "1" || this.Title.EndsWith("/disabled")) return; // disabled via Title

            dmp += "<li><b>OnLoad</b>";


            SPVersion = SPFarm.Local.BuildVersion.Major;
            
            string UA = System.Web.HttpContext.Current.Request.UserAgent.ToLower();
            dmp += "<br>UA=" + UA;

            isSPFx = !string.IsNullOrEmpty(this.Page.Request.QueryString["ifr"]);
            if (isSPFx) return;

            // Only the stored Options are checked here, not the options query parameter. A browser
            // whose user agent contains chrome/ is left alone.
            if (SPVersion <= 14 && !UA.Contains("chrome/") && !_Options.Contains("IE10=0"))
            {
                dmp += "<br>setting IE10 Mode..";
                HtmlMeta m = new HtmlMeta();
                m.HttpEquiv = "X-UA-Compatible";
                m.Content = "IE=10";
                // Inserted at index 0 so the compatibility meta tag comes before the rest of the
                // head content.
                this.Page.Header.Controls.AddAt(0, m);
            }

        }


        /// <summary>
        /// Builds the search box and pager and sets most per-request fields. It can also run early,
        /// when a filter consumer reads ParameterValues, which calls EnsureChildControls.
        /// </summary>
        protected override void CreateChildControls()
        {
            // Read before the disabled check, so filter consumers receive the parameter even from
            // a disabled part.
            myFilterValue = System.Web.HttpContext.Current.Request.QueryString["accountname"] ?? "";

            isDisabled = (this.Page.Request.QueryString["AEdisabled"] == "1" || this.Title.EndsWith("/disabled")); // enable|disable via link or Title
            if (isDisabled) return;

            dmp += "<li><b>CREATECHILDCONTOLS</b>";


            string myTrace = System.Web.HttpContext.Current.Request.QueryString["AEtrace"];
            if (!string.IsNullOrEmpty(myTrace))
            {
                // Any AEtrace value enables tracing. A non-numeric value throws from int.Parse.
                aeTrace = int.Parse(myTrace);
                trace = true; // enable|disable via link
            }

            // Levels 2 to 9 end here, before the base call, so no child controls exist for the
            // later stages.
            if (aeTrace > 1 && aeTrace < 10) return;

            base.CreateChildControls();

            string wpClass = "" ;
            // Both app settings can be overridden by the globalcache and photopath options parsed
            // below.
            cacheSetting = System.Configuration.ConfigurationSettings.AppSettings["AESD_Cache"];
            AESDImagePath = System.Configuration.ConfigurationSettings.AppSettings["AESD_ImagePath"];

            string myAEoptions = _Options;

            // A non-empty options parameter replaces the stored Options entirely instead of
            // merging with them.
            if (!string.IsNullOrEmpty(System.Web.HttpContext.Current.Request.QueryString["options"]))
            {
                myAEoptions = System.Web.HttpContext.Current.Request.QueryString["options"];
            }


            // Options are name=value pairs separated by |. The name is compared lower-cased and
            // the value is everything after the first =, so "maxitems=10|htmlcache=1" sets
            // maxItems to 10 and turns on the HTML cache. An entry without = gets an empty value,
            // and so does one starting with =. Unknown names are ignored, and a non-numeric value
            // for a numeric option throws from int.Parse.
            foreach (string opt in myAEoptions.Split('|'))
            {
                string optCat = opt;
                string optVal = "";

                int j = optCat.IndexOf("=");

                if (j > 0)
                {
                    optVal = optCat.Substring(j + 1);
                    optCat = optCat.Substring(0, j);
                }

                switch (optCat.ToLower())
                {
                    case "groupcache":
                        groupCacheEnabled = (optVal == "1");
                        break;
                    case "headercss":
                        // Values that end up inside HTML attributes are attribute-encoded as they
                        // are read, so later string building inserts them directly.
                        headerCss = HttpUtility.HtmlAttributeEncode(optVal);
                        break;
                    case "htmlcache":
                        htmlCacheEnabled = (optVal == "1");
                        break;
                    case "maxitems":
                        maxItems = int.Parse(optVal);
                        break;
                    case "getmemberprofiles":
                        getMemberProfiles = (optVal == "1");
                        break;
                    case "wpclass":
                        wpClass = optVal;
                        break;

                    case "testuser":
                        testUser = optVal;
                        break;
                    case "globalcache":
                        cacheSetting = optVal;
                        break;
                    case "pagerstyle":
                        // Replaces the default pager style entirely; only text-decoration:none is
                        // kept, placed in front of the option text.
                        pagerStyle = "text-decoration:none;" + optVal;
                        break;
                    case "pagertextstyle":
                        pagerTextStyle = HttpUtility.HtmlAttributeEncode(optVal);
                        break;
                    case "pagerbottom":
                        pagerBottom = (optVal == "1");
                        break;
                    case "photopath":
                        AESDImagePath = HttpUtility.HtmlAttributeEncode(optVal);
                        break;
                    case "userphoto":
                        userPhotoProxy = (optVal == "1");
                        break;
                    case "detailtemplate":
                        detailTemplate = HttpUtility.UrlEncode(optVal);
                        break;
                    case "detaillink":
                        detailLink = HttpUtility.HtmlEncode(optVal);
                        break;
                    case "popuptitle":
                        // The title lands inside a JavaScript string within an onclick attribute,
                        // so it is JavaScript-encoded first and then attribute-encoded.
                        detailPopupTitle = HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(optVal));
                        break;

                    case "popupsize":
                        // Only word characters, colons, commas and spaces survive, and a leading
                        // comma is added. "width:600, height:400;" becomes ",width:600,
                        // height:400", which is appended after the title in the dialog options.
                        popupDimensions = "," + Regex.Replace(optVal, "[^\\w:, ]", ""); // width, height
                        break;
                    case "toprow":
                        topLevelItems = int.Parse(optVal);
                        break;
                    case "nextrow":
                        secondLevelItems = int.Parse(optVal);
                        break;
                    case "nextrowcss":
                        secondRowCss = HttpUtility.HtmlAttributeEncode(optVal);
                        break;
                    case "trace":
                        trace = (optVal == "1");
                        break;
                    case "css":
                        // Each < becomes the CSS escape \3C followed by a space, so the text
                        // cannot close the style element that RenderContents writes it into.
                        cssStyle = optVal.Replace("<", "\\3C ");
                        break;
                    default:
                        break;
                }

                dmp += "<li>Option " + optCat + "=" + optVal;
            
            }

            isTile = System.Web.HttpContext.Current.Request.QueryString["wp"] != null;

            isSPFx = !string.IsNullOrEmpty(this.Page.Request.QueryString["ifr"]);

            if (isSPFx)
            {
                uniqueWebpartID = System.Web.HttpContext.Current.Request.QueryString["ifr"];
            }
            else if (isTile)
            {
                uniqueWebpartID = System.Web.HttpContext.Current.Request.QueryString["tile"];
            }
            else
            {
                uniqueWebpartID = this.ID + System.Web.HttpContext.Current.Request.Url.AbsoluteUri.Replace("/","");
            }

            // strip out for caching

            int j1 = uniqueWebpartID.IndexOf("?");
            // Cutting at ? makes all query variants of one page share the same cache entries.
            // Profile searches still get their own keys later, because the search text is appended
            // to the key.
            if (j1 > 0)
            {
                uniqueWebpartID = uniqueWebpartID.Substring(0, j1);
            }

            if (trace) dmp += "<li>Webpart ID=" + uniqueWebpartID;

            // Precedence is the cache query parameter, then the AETM_CacheDuration app setting,
            // then the CacheDuration property. For example, an app setting of 5 with ?cache=0
            // gives 0, which turns every cache off for that request.
            string appSetting = System.Configuration.ConfigurationSettings.AppSettings["AETM_CacheDuration"];

            if (!string.IsNullOrEmpty(appSetting))
            {
                cacheDuration = int.Parse(appSetting);
            }
            else
            {

                cacheDuration = _CacheDuration;
            }

            if (System.Web.HttpContext.Current.Request.QueryString["cache"] != null)
            {
                cacheDuration = int.Parse(System.Web.HttpContext.Current.Request.QueryString["cache"]);
            }

            if (trace) dmp += "<li>Cache Duration=" + cacheDuration;

            htmlCacheKey = "AETMhtml" + uniqueWebpartID;

            // Cached HTML is used only when an entry exists, the duration is positive, the
            // htmlcache option is on and aecache is not 0. So aecache=0 forces a rebuild, and the
            // rebuilt result is cached again.
            htmlCacheActive = System.Web.HttpContext.Current.Cache[htmlCacheKey] !=null  && cacheDuration >0 && htmlCacheEnabled && System.Web.HttpContext.Current.Request.QueryString["aecache"] !="0";

            // Returning here means neither the search box nor the pager is created, so a page
            // served from the HTML cache shows neither.
            if (htmlCacheActive) return;


            // The wpclass option replaces the default AETM CSS class on the part.
            if (!string.IsNullOrEmpty(wpClass))
            {
                this.CssClass = wpClass;
            }
            else
            {
                this.CssClass = "AETM";
            }

            // Seeding from a new GUID's hash gives each instance its own sequence, even when
            // several are created within the same clock tick.
            System.Random rdm = new System.Random(System.Guid.NewGuid().GetHashCode());
            teamDirectoryInstanceID = rdm.Next(999999);

            if (trace) dmp += "<li>Instance=" + teamDirectoryInstanceID;

            // SPBuild is read only here and is used by the license check; SPVersion is refreshed
            // alongside it.
            SPVersion = SPFarm.Local.BuildVersion.Major;
            SPBuild = SPFarm.Local.BuildVersion.Build;

            if (trace) dmp += "<li>SP Version=" + SPVersion + "|Build=" + SPBuild;


            appSetting = System.Configuration.ConfigurationSettings.AppSettings["AESD_Presence"];
            if (appSetting =="0" || System.Web.HttpContext.Current.Request.QueryString["aepresence"] =="0")
            {
                presenceEnabled = false;
            }

            if (SPVersion >=15) 
            {
                iconPath = "/_layouts/15/images/EldeRex/"; 
            }

            searchBox = _SearchBox;
  
            // Tiles can switch the search box on with search=1 even when the property leaves it
            // off.
            if (isTile && System.Web.HttpContext.Current.Request.QueryString["search"] == "1")
            {
                searchBox = true;
            }

            profileSearch = System.Web.HttpContext.Current.Request.QueryString["aesearch"];


            // pseudo Filter?

            propertyFilter = _PropertyFilter;

            if (System.Web.HttpContext.Current.Request.QueryString["filter"] != null)
            {
                propertyFilter = System.Web.HttpContext.Current.Request.QueryString["filter"];
            }

            // A /search= suffix splits the filter in two. "Department='Sales'/search=smith" leaves
            // the row filter Department='Sales' and sets the profile search to smith; the 8 is the
            // length of /search=.
            if (!string.IsNullOrEmpty(propertyFilter))
            {
                if (propertyFilter.Contains("/search="))
                {
                    int j = propertyFilter.IndexOf("/search=");
                    profileSearch = propertyFilter.Substring(j + 8);
                    propertyFilter = propertyFilter.Substring(0, j);
                }
            }
 

            // Searchbox

            if (searchBox)
            {

               // The search area is a paragraph holding an icon, the text box and the closing tag,
               // added as separate controls in that order.
               this.Controls.Add(new LiteralControl("<p class=AETMsearchbox style='padding:4px;margin-bottom:4px'><img src='" + iconPath + "search16.png' style='vertical-align:middle;margin-right:8px'>"));


                tbox = new System.Web.UI.WebControls.TextBox();
                // AutoPostBack posts the page back when the text changes, and OnPreRender then
                // searches profiles with tbox.Text.
                tbox.AutoPostBack = true;
                tbox.CssClass = "ms-input";
                tbox.Columns = 16;
                tbox.Attributes.Add("style", "border-color:#ccc");

                // A tms parameter pre-fills the box. The [xmit] links built in OnPreRender carry
                // the current search text in this parameter.
                string initialSearchValue = System.Web.HttpContext.Current.Request.QueryString["tms"];

                if (!string.IsNullOrEmpty(initialSearchValue))
                {
                    tbox.Text =initialSearchValue ;
                }

                this.Controls.Add(tbox);

                if (!isTile)
                {
                    tbox.Focus();
                }
                this.Controls.Add(new LiteralControl("</p>"));
            }


            // Paging follows the stored PageSize only; no query parameter changes it.
            paging = _PageSize > 0;

            if (paging)
            {
                this.Controls.Add(new LiteralControl("<p class=AETMpagercontainer>"));

                // Fixed IDs keep the postback target of the links stable between requests so the
                // click handlers fire. Validation is skipped so validators elsewhere on the page
                // cannot block paging.
                prev.ID = "AETMprev";
                prev.Text = "<";

                prev.Click += new EventHandler(PagerPrev_Click);
                prev.CausesValidation = false;
                prev.CssClass = "AETMpager";
                prev.Attributes.Add("style",pagerStyle);

                this.Controls.Add(prev);

                // Placeholder text that RenderContents replaces with the page count or hides.
                pager.Text = "pager";
                this.Controls.Add(pager);

                next.ID = "AETMnext";
                next.Text = ">";
                next.Click += new EventHandler(PagerNext_Click);
                next.CausesValidation = false;
                next.CssClass = "AETMpager";
                next.Attributes.Add("style", pagerStyle);

                this.Controls.Add(next);
                this.Controls.Add(new LiteralControl("</p>"));

                // Created after the links; its view state carries the page index between
                // postbacks.
                hiddenPageNbr = new HiddenField();
                hiddenPageNbr.EnableViewState = true;
                this.Controls.Add(hiddenPageNbr);

            }
        }

        /// <summary>
        /// Adds the lower-cased login names of a group's members to GroupMemberNames, walking
        /// nested security groups by calling itself. On version 15 and above, or with claims, a
        /// plain name is first swapped for the login name of a domain group whose display name
        /// matches; otherwise the name is passed on as given. Errors in nested groups are written
        /// to lit, and the rest of the member list is still processed.
        /// </summary>
        void ResolveGroup (SPWeb web, string name, bool suppressDomain)
        {
            string groupName = name;
            // A leading % becomes @. A caller entry of @%Sales loses its first character before
            // this call and is therefore resolved as @Sales.
            if (groupName.StartsWith("%")) groupName="@" + groupName.Substring(1);


            if (trace) dmp += "<li>calling resolve.. " + groupName ;

            if (SPVersion >= 15 || useClaims)
            {
                // Names already in claims form, starting with c:, are used unchanged.
                if (!groupName.StartsWith("c:"))
                        {

                            if (trace) dmp += "<li>searching for domain group " + groupName;

                            try
                            {

                                // The match is made on display names, case-insensitively through
                                // lower-casing, and the first match wins.
                                string LegacyName = groupName.ToLower();

                                SPUserCollection users = null;

                                if (useSiteUsers)
                                {
                                    users = SPContext.Current.Site.RootWeb.SiteUsers;
                                }
                                else
                                {
                                    users = SPContext.Current.Web.AllUsers;
                                }

                                foreach (SPUser u in users)
                                {
                                    if (u.IsDomainGroup)
                                    {
                                        if (trace) dmp += "<li>Domain Group=" + u.LoginName + " | " + u.Name;

                                        if (u.Name.ToLower() == LegacyName)
                                        {
                                            groupName = u.LoginName;
                                            if (trace)
                                            {
                                                dmp += "<li>Domain Group SID found..";
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // A failed lookup is only traced; resolution then continues with
                                // the unchanged name.
                                if (trace) dmp += "<li>SPUser Error:" + e.Message;
                            }
                        }
                     }

                // This call runs on every version; only the display-name lookup above depends on
                // the version or the claims flag. At most 3999 principals are returned, and
                // maxCount reports whether that limit cut the list.
                bool maxCount;
                SPPrincipalInfo[] members = SPUtility.GetPrincipalsInGroup(web, groupName, 3999, out maxCount);

                if (members == null)
                {
                    if (trace) dmp += "<li>..group is empty";
                    return;
                }

                foreach (SPPrincipalInfo m in members)
                {
                    if (m.PrincipalType == SPPrincipalType.SecurityGroup)
                    {
                        try
                        {
                            if (trace) dmp += "<li>recursive resolving.. " + m.LoginName;
                            ResolveGroup(web, m.LoginName, suppressDomain);
                        }
                        catch (Exception er)
                        {
                            lit += "<br>Resolve Error:" + er.Message;
                        }
                    }
                    else
                    {
                        string memberLogin = m.LoginName;

                        if (trace) dmp += "<br> - group user (" + groupName + ")=" + memberLogin;

                        // Text up to the last w| is dropped, so the claims login i:0#.w|dom\jdoe
                        // becomes dom\jdoe, and with suppressDomain it then becomes jdoe.
                        if (memberLogin.Contains("w|"))
                        {
                            int j2 = memberLogin.LastIndexOf("w|");
                            memberLogin = memberLogin.Substring(j2 + 2);
                        }

                        if (suppressDomain)
                        {
                            int j2 = memberLogin.IndexOf("\\");
                            if (j2 > 0) memberLogin = memberLogin.Substring(j2 + 1);
                        }

                        // Names are stored lower-cased because the profile loop compares
                        // lower-cased account names using Contains.
                        GroupMemberNames.Add(memberLogin.ToLower());
                    }
                }
            
        }

        /// <summary>
        /// Does the main work. It picks the template, checks the license, collects the columns,
        /// resolves group members, loads profiles into myTable, applies the sort and row filter,
        /// and builds the HTML in lit. Most failures append a message to lit and return, leaving
        /// RenderContents to write whatever was built.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            // Nothing to do when the part is disabled or the cached HTML will be written.
            if (isDisabled || htmlCacheActive) return;

            // Trace levels 2 to 49 stop here, so only the controls get built.
            if (aeTrace > 1 && aeTrace < 50) return;

            if (trace) dmp += "<li><b>PRERENDER</b>";

            template = _Template;

            if (System.Web.HttpContext.Current.Request.QueryString["template"] != null)
            {
                // A template from the query string is HTML-encoded, so any markup in it is shown
                // as text while its braces still work as placeholders.
                template = HttpUtility.HtmlEncode(System.Web.HttpContext.Current.Request.QueryString["template"]);
            }

            // The detail page address depends on context. Tiles outside an iframe use the tiles
            // page with a user parameter, version 15 and above use the 15 layouts path, and older
            // farms use the default path. [AccountName] is filled in per row.
            string mypage = "/_layouts/EldeRex/AEUserDetails.aspx?username=[AccountName]&template=" + detailTemplate;

            if (isTile && !isSPFx) // calling out of tile
            {
                mypage = "/_layouts/15/AETilesWebpart/AEUserDetails.aspx?user=[AccountName]";
            }
            else
            {
                if (SPVersion >= 15)
                {
                    mypage = "/_layouts/15/EldeRex/AEUserDetails.aspx?username=[AccountName]&template=" + detailTemplate;
                }
            }

            string mypageurl = SPContext.Current.Web.Url + mypage;

            // Inline onclick handler that defines and immediately calls a small function, which
            // opens the detail page in a SharePoint modal dialog. The dialog title and the
            // popupsize dimensions are inserted into the options object.
            string detailScript = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + mypageurl + "', title:'" + detailPopupTitle + "'" + popupDimensions + "})}tdql1();\" ";


            // Custom Template override

            if (template.EndsWith(".txt")) { 

                // get special template from feature layout folder
                
                string Folder = (System.Web.HttpContext.Current.Server.MapPath("~\\_layouts"));
                
                // The hive number 14 in the mapped path is replaced on version 15 and 16 farms,
                // and then the last folder is replaced by the named Images subfolder. For example,
                // ...\14\TEMPLATE\LAYOUTS on a version 16 farm becomes ...\16\TEMPLATE\Images\
                // followed by that subfolder.
                if (SPVersion == 15) { 
                    Folder = Folder.Replace("\\14", "\\15");
                }
                if (SPVersion == 16) { 
                    Folder = Folder.Replace("\\14", "\\16");
                }

                int j = Folder.LastIndexOf("\\");
                Folder = Folder.Substring(0, j) + "\\Images\\EldeRex\\";

                if (trace) dmp += "<li>Feature Folder=" + Folder;

                string myPath = Folder + template;

                if (trace) dmp += "<li>TemplatePath=" + myPath;

                // Both paths are resolved before comparing, so a template name with ..\ segments
                // that points outside the folder is treated like a missing file and leaves the
                // template empty.
                if (Path.GetFullPath(myPath).StartsWith(Path.GetFullPath(Folder)) && File.Exists(myPath))
                {
                    template = "";

                    try
                    {
                        StreamReader sr = new StreamReader(myPath);
                        // Lines are joined without line breaks, so the end of one line runs
                        // straight into the next.
                        while (sr.Peek() >= 0)
                        {
                            template += sr.ReadLine();
                        }
                        sr.Close();
                    }
                    catch (Exception er)
                    {
                        lit += "<br>" + myPath + " Error:" + er.Message;
                    }
                }
                else
                {
                    lit += "<br>Template File not found: " + myPath;
                    template = "";
                }

            }
            else if (isTile)
            {

                // Tile colors come from the bgc and color query parameters. The font color
                // defaults to #444, and the background has no default.
                string bgc = HttpUtility.HtmlAttributeEncode(System.Web.HttpContext.Current.Request.QueryString["bgc"]);

                string fcolor = "#444";
                if (System.Web.HttpContext.Current.Request.QueryString["color"] != null)
                {
                    fcolor = HttpUtility.HtmlAttributeEncode(System.Web.HttpContext.Current.Request.QueryString["color"]);
                }

                string mytemplate = "{Photo}<span class=AETMname style='text-transform:uppercase;font:13px Segoe UI'>{FirstName} {LastName}</span><br>{Department}<br>{WorkEmail/icon}&nbsp;&nbsp;{WorkPhone}";

                if (System.Web.HttpContext.Current.Request.QueryString["template"] != null)
                {
                    // A template query parameter, already HTML-encoded above, replaces the default
                    // tile layout.
                    mytemplate = template;
                }


                string Photo = "";
                // {Photo} is taken out of the text and turned into a separate left cell with a
                // round 45-pixel picture bound to {PictureURL/L}, which the column scan below then
                // picks up.
                if (mytemplate.Contains("{Photo}"))
                {

                    mytemplate = mytemplate.Replace("{Photo}", ""); // remove

                    Photo = "<td width=50 valign=top style='padding:5px'><img style='cursor:pointer;height:45px;width:45px;border-radius:50%' src='{PictureURL/L}' ></td>";
                }

                template = "<table border=0 style='background:" + bgc + ";width:100%'><tr>" + Photo + "<td class=AETMuser width=180 valign=top style='font:12px Segoe UI;color:" + fcolor + ";padding:3px'>" +
                           mytemplate +
                           "</td></tr></table>";
            }



            // Got Template

            if (string.IsNullOrEmpty(template))
            {

                // With no template OnPreRender stops here. RenderContents then skips the child
                // controls, because it also checks for an empty template.
                lit += "Team Members web part not yet configured";
                return;
            }

            // Carry on

            bool wpEdit = false;
            bool isEditMode = false;

            try
            {
                // Any web part manager on the page sets wpEdit. Edit mode additionally needs the
                // manager's display mode to be EditDisplayMode. Errors here only add a message.
                System.Web.UI.WebControls.WebParts.WebPartManager wpm = System.Web.UI.WebControls.WebParts.WebPartManager.GetCurrentWebPartManager(this.Page);

                wpEdit = (wpm != null);

                if (wpEdit && wpm.DisplayMode == System.Web.UI.WebControls.WebParts.WebPartManager.EditDisplayMode)
                {
                    isEditMode = true;
                }
                if (trace) dmp += "<li>wpEditor=" + isEditMode;

            }
            catch (Exception eWebPartManager)
            { lit += "<br>Web Part Manager:" + eWebPartManager.Message; }

            // The first time no install date is stored, the current time is taken. It is persisted
            // only when a web part manager exists; otherwise each request starts a fresh date.
            if (InstallDate == DateTime.MinValue)
            {
                InstallDate = DateTime.Now;

                if (wpEdit)
                {
                    this.SetPersonalizationDirty();
                }

            }

            // License check /////////////////////////////////////
            string excKey = _LicenseKey;

            // Key sources are tried in order: the LicenseKey property, the AETM app setting, the
            // AEWB app setting, a License.txt file under the Features folder, and, for tiles, the
            // lk query parameter.
            if (string.IsNullOrEmpty(excKey))
            {
                excKey = System.Configuration.ConfigurationSettings.AppSettings["AETM"];
            }

            if (string.IsNullOrEmpty(excKey))
            {
                excKey = System.Configuration.ConfigurationSettings.AppSettings["AEWB"];
            }

            if (string.IsNullOrEmpty(excKey))
            {

            // A missing or unreadable file only adds a trace line; excKey stays empty and the
            // evaluation path below applies.
            try
            {
                //Read License File

                string Folder = System.Web.HttpContext.Current.Server.MapPath("~\\_layouts");

                if (SPVersion == 15)
                {
                    Folder = Folder.Replace("\\14", "\\15");
                }
                if (SPVersion == 16)
                {
                    Folder = Folder.Replace("\\14", "\\16");
                }


                if (trace) dmp += "<li>Feature Folder=" + Folder;


                int j = Folder.LastIndexOf("\\");

                string LicFile = Folder.Substring(0, j) + "\\Features\\EldeRex\\License.txt";

                if (trace) dmp += "<li>LicFile=" + LicFile;


                StreamReader sr = new StreamReader(LicFile);
                excKey = sr.ReadToEnd();

                // The trace shows only whether a key was read, never its text.
                if (trace) dmp += "<li>LicKey=[" + (string.IsNullOrEmpty(excKey) ? "" : "***") + "]";

                sr.Close();
            }
            catch (Exception erf)
            {
                if (trace) dmp += "<li>License File Read Error:" + erf.Message;

            }
            }

            if (string.IsNullOrEmpty(excKey) && isTile)
            {
                excKey = System.Web.HttpContext.Current.Request.QueryString["lk"];

            }


            // Without any key, regular parts run a 30-day evaluation counted from InstallDate.
            // Installed 10 days ago gives "20 days left" and Licensed 4; after 30 days lic holds
            // the expiry text and Licensed stays 0. Tiles skip this and stay at 0.
            if (string.IsNullOrEmpty(excKey))
            {
                if (!isTile)
                {
                    TimeSpan t = DateTime.Now - _InstallDate;

                    if (t.Days > 30)
                        lic = "30 day Evaluation period has expired!";
                    else
                    {
                        Licensed = 4;
                        licenseInfo = "30 day Evaluation period: " + (30 - t.Days) + " days left";
                    }

                    if (trace) dmp += "<br>LicenseInfo=" + licenseInfo + "|" + _InstallDate;

                }
            }
            else
            {
                // The key is split on hyphens. The prefix and the second field are checked, the
                // numeric fields are parsed, version-dependent limits are applied, a checksum is
                // compared with the sixth field and a day limit is compared with elapsed days. A
                // missing field or a non-numeric part throws and ends with the key error text.
                try
                {
                    licenseInfo = "";
                    string[] Lic = excKey.Split('-');


                    // The failure text is set first and cleared only when every check passes, so
                    // any branch that does not reach the end reports an invalid key.
                    lic = "Invalid License Key";

                    if ((Lic[0] == "AETM" && (Lic[1] == "2" || Lic[1] == "3")) || Lic[0] == "AEWB")
                    {
                        int k = int.Parse(Lic[2]);
                        int k1 = int.Parse(Lic[3]);
                        int k2 = int.Parse(Lic[4]);

                        if (SPVersion == 16 && SPBuild > 10000 && k1 < 28130 && k2 != 11)
                        {
                            lic = "No valid SP 2019 License Key";
                        }
                        else if (SPVersion == 16 && k1 < 27254 && k2 != 11)
                        {
                            lic = "No valid SP 2016 License Key";
                        }
                        else
                        {


                            int k3 = ((int)Lic[0][2] - 64) * 1000 + ((int)Lic[0][3] - 64);

                            int chk = (k + k1 + k2 + k3) % 999;

                            if (Lic[0] == "AEWB")
                            {
                                chk = (k + k1) % 99;
                            }

                            if (chk == int.Parse(Lic[5]))
                            {
                                DateTime d1 = new DateTime(1951, 10, 17);
                                TimeSpan t1 = DateTime.Now - d1;

                                int days = t1.Days;

                                if (days <= k1)
                                {
                                    lic = "";

                                    Licensed = 4;

                                    if (k2 == 11)
                                    {
                                        lic = "Evaluation copy:" + (k1 - days) + " days left";
                                    }


                                }
                                else
                                { lic = "Trial License has expired!"; }
                            }
                        }
                    }
                }
                catch
                {
                    lic = "<br>License Key Error";
                }
            }

            // When no check set Licensed, regular parts get the evaluation notice appended to lic.
            // Tiles show their own notice in RenderContents instead.
            if (Licensed==0 && !isTile)
            {
                lic += "<br><b><a href='http://www.vendor.example/apps/page.asp?Q=5819'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2023 <a href='http://www.vendor.example'>SAMPLE VENDOR LTD</a>)";
            }



            // setup template

            if (template.Contains("{pageurl}"))
            {
                // {pageurl} becomes the current page path without the query string.
                template = template.Replace("{pageurl}", System.Web.HttpContext.Current.Request.Url.AbsolutePath);
            }

            // [xmit] becomes a link back to the current page with accountname set to the row's
            // account. With a search box, the current search text goes along in tms so the box is
            // filled again after navigation. [AccountName] itself is replaced per row later.
            if (template.Contains("[xmit]"))
            {
                if (searchBox)
                template = template.Replace("[xmit]", System.Web.HttpContext.Current.Request.Url.AbsolutePath + "?accountname=[AccountName]&tms="+tbox.Text);
                else
                    template = template.Replace("[xmit]", System.Web.HttpContext.Current.Request.Url.AbsolutePath + "?accountname=[AccountName]" );
            }



            // Get Columns

            string remainingTemplate = template;
            // The column list always starts with AccountName, which the group check, the manager
            // lookup and the detail links rely on. It also makes AccountName the first DataTable
            // column, so each row processes it before Office and SPS-Location.
            string myColumns = "AccountName";
            bool gotPic = false;

            int k5 = -1;
            // Each pass takes the first {...} pair, removes every copy of that placeholder from
            // the working copy and records its property name with modifiers stripped. For example,
            // "{PreferredName/popup} {WorkEmail/icon} {Title/@~\w+}" yields
            // AccountName;PreferredName;WorkEmail;Title. A { with no later } ends the scan.
            do
            {
                k5 = remainingTemplate.IndexOf("{");

                if (k5 >= 0)
                {
                    int k6 = remainingTemplate.IndexOf("}", k5 + 1);

                    if (k6 <= 0) break;

                    string ThisColumn = remainingTemplate.Substring(k5 + 1, k6 - k5 - 1);

                    remainingTemplate = remainingTemplate.Replace("{" + ThisColumn + "}", "");

                    if (myColumns != "") myColumns += ";";

                    // {PictureURL/L} maps to the PictureURL column and sets gotPic, which makes
                    // the picture step swap medium thumbnails for large ones.
                    if (ThisColumn.ToLower() == "pictureurl/l")
                    {
                        ThisColumn="PictureURL";
                        gotPic = true;
                    }
                    // Everything from /@ on is a regular expression. Expressions therefore write
                    // quantifier braces as < and >, because a literal } would end the placeholder
                    // here.
                    k6 = ThisColumn.IndexOf("/@");

                    if (k6 > 0)
                    {
                        ThisColumn = ThisColumn.Substring(0, k6);
                    }

                    ThisColumn = ThisColumn.Replace("/photo", "");
                    ThisColumn = ThisColumn.Replace("/icon", "");
                    ThisColumn = ThisColumn.Replace("/popup", "");

                    // /m is stripped last, so {SPS-HireDate/m} still maps to the SPS-HireDate
                    // column.
                    myColumns += ThisColumn.Replace("/m", "");
                }


            }
            while (k5 >= 0);

            // Extra Props

            if (!string.IsNullOrEmpty(propertyFilter) && propertyFilter.Contains("["))
            {


                // Each [Prop] in the row filter is added as a column. Names containing a hyphen
                // keep their brackets, which DataView expressions need for such names; temporary
                // {{ }} markers stop the loop from finding them again. Other names lose their
                // brackets, so "[SPS-Skills] LIKE '%x%' AND [Department]='IT'" becomes
                // "[SPS-Skills] LIKE '%x%' AND Department='IT'".
                int k1 = 0;
                do
                {
                    k1 = propertyFilter.IndexOf("[");
                    if (k1 >= 0)
                    {
                        int k2 = propertyFilter.IndexOf("]");

                        if (k2 > 0)
                        {
                            string ThisProp = propertyFilter.Substring(k1 + 1, k2 - k1 - 1);

                            if (trace) dmp += "<li>Extra property=" + ThisProp;

                            if (ThisProp.StartsWith("SPS-") || ThisProp.Contains("-"))
                            {
                                 propertyFilter = propertyFilter.Replace("[" + ThisProp + "]", "{{" + ThisProp + "}}");
                            }
                            else
                            {
                                propertyFilter = propertyFilter.Replace("[" + ThisProp + "]", ThisProp);
                            }

                            if (myColumns != "") myColumns += ";";

                            myColumns += ThisProp.Replace("/m", "");

                        }
                    }
                }
                while (k1 >= 0);
                propertyFilter = propertyFilter.Replace("{{", "[");
                propertyFilter = propertyFilter.Replace("}}", "]");
            }

            if (trace) dmp += "<li>Fields=" + myColumns;

            if (string.IsNullOrEmpty(myColumns))
            {
                lit += "Template does not contain any User Profile Property references";
                return;

            }

            // SortBy

            string mySortBy = _SortBy;
            // A sortby parameter replaces the stored sort. Its column names are added so sorting
            // works on columns the template does not show: "LastName, FirstName desc" adds
            // LastName and FirstName.
            if (System.Web.HttpContext.Current.Request.QueryString["sortby"] != null)
            {
                mySortBy = System.Web.HttpContext.Current.Request.QueryString["sortby"];
            }

            if (!string.IsNullOrEmpty(mySortBy))
            {
                myColumns += ";" + mySortBy.Replace(",", ";").Replace(" desc", "").Replace(" DESC", "");
            }

            if (trace) dmp += "<li>Fields2=" + myColumns;

            // setup Data Table

            string[] columns = myColumns.Split(';');

            try
            {
                myTable = new System.Data.DataTable();

                if (trace) dmp += "<li>adding columns:";
                
                // Names are trimmed in place, so the rest of OnPreRender uses the trimmed names. A
                // name already seen earlier gets no second column but stays in the array.
                for (int r = 0; r < columns.Length; r++)
                {
                    columns[r] = columns[r].Trim();  Boolean isDuplicate = false;
                    
                    for (int s = 0; s < r; s++)
                    {
                        isDuplicate = (columns[s] == columns[r]);
                        if (isDuplicate) break;
                    }
                    if (!isDuplicate)
                    {
                        if (trace) dmp += "<br>- " + columns[r];

                        DataColumn dc = new DataColumn();

                        // The two date properties get DateTime columns so that sorting and row
                        // filters compare them as dates; all other columns are strings.
                        if (columns[r] == "SPS-Birthday" || columns[r] == "SPS-HireDate")
                        {
                            dc.DataType = System.Type.GetType("System.DateTime");
                        }
                        else
                        {
                            dc.DataType = System.Type.GetType("System.String");
                        }

                        dc.ColumnName = columns[r];
                        myTable.Columns.Add(dc);
                    }
                }
            }
            catch (Exception eTable)
            {
                // Any failure while building the table stops OnPreRender with a message.
                lit += "<br>DataTable Error: " + eTable.Message;
                return;
            }

            // get Group Members

            string groupFilter = _GroupFilter;

            // The group query parameter is used only when no group filter is stored, so it never
            // overrides a stored filter.
            if (string.IsNullOrEmpty(groupFilter) && System.Web.HttpContext.Current.Request.QueryString["group"] != null)
            {
                groupFilter = System.Web.HttpContext.Current.Request.QueryString["group"];
            }

            bool suppressDomain = false;

            if (!string.IsNullOrEmpty(groupFilter))
            {
                if (trace) dmp += "<li>GroupFilter=" + groupFilter;

                // {filter} takes the connected field value and [site] takes the current web's
                // title, before any prefix is read.
                if (groupFilter.Contains("{filter}")) { groupFilter = groupFilter.Replace("{filter}",myField); }

                if (groupFilter.Contains("[site]")) { groupFilter = groupFilter.Replace("[site]", SPContext.Current.Web.Title); }

                // A filter of the form {name} is replaced by the query value of that parameter,
                // and @{name} by @ plus that value. "@{team}" with ?team=Sales gives @Sales; a
                // missing parameter leaves the filter null, which skips group filtering.
                if (groupFilter.StartsWith("{"))
                { groupFilter = groupFilter.Substring(1); groupFilter = groupFilter.Replace("}", ""); groupFilter = System.Web.HttpContext.Current.Request.QueryString[groupFilter]; }
                else if (groupFilter.StartsWith("@{"))
                {
                    groupFilter = groupFilter.Substring(2); groupFilter = groupFilter.Replace("}", ""); groupFilter = System.Web.HttpContext.Current.Request.QueryString[groupFilter];
                    if (!string.IsNullOrEmpty(groupFilter)) {
                        groupFilter = "@" + groupFilter;

                    }
                }

                if (trace) dmp += "|" + groupFilter;

                if (!string.IsNullOrEmpty(groupFilter))
                {
                    // Suffixes are stripped in a fixed order: /suppressdomain or /ADFS, then
                    // /claims, then /siteusers. A filter using all three must therefore end with
                    // /siteusers/claims/suppressdomain; any other order leaves a suffix in the
                    // group name.
                    if (groupFilter.EndsWith("/suppressdomain"))
                    {
                        suppressDomain = true;
                        groupFilter = groupFilter.Replace("/suppressdomain", "");
                    }
                    else if (groupFilter.EndsWith("/ADFS"))
                    {
                        suppressDomain = true;
                        groupFilter = groupFilter.Replace("/ADFS", "");
                    }

                    if (groupFilter.EndsWith("/claims"))
                    {
                        useClaims = true;
                        groupFilter = groupFilter.Replace("/claims", "");
                    }

                    if (groupFilter.EndsWith("/siteusers"))
                    {
                        useSiteUsers = true;
                        groupFilter = groupFilter.Replace("/siteusers", "");
                    }
                }
                if (!string.IsNullOrEmpty(groupFilter))
                {

                    // Members are cached per part under AETMgroups plus the key part. They are
                    // resolved afresh when nothing is cached, the duration is 0 or the group cache
                    // is off; otherwise the cached list replaces GroupMemberNames as a whole.
                    string cacheKey = "AETMgroups" + uniqueWebpartID;

                    if (System.Web.HttpContext.Current.Cache[cacheKey] == null || cacheDuration == 0 || !groupCacheEnabled) // not in context cache
                    {

                        Microsoft.SharePoint.SPWeb myWeb = SPContext.Current.Web;
                        {
                            // Resolve AD Groups

                            if (groupFilter.StartsWith("@"))
                            {
                                bool maxCount;

                                bool doImp = false;

                                // A leading @@ asks for resolution under elevated privileges. The
                                // doubled sign is reduced to @ so the rest matches the ordinary
                                // form.
                                if (groupFilter.StartsWith("@@"))
                                {
                                    doImp = true;
                                    groupFilter = groupFilter.Replace("@@", "@");
                                }


                                // allow one off group membership override
                                if (groupFilter.Contains("|") && !groupFilter.StartsWith("@c:"))
                                {
                                    // Text after the first | is a ;-separated list of account
                                    // names added as members directly. "@Sales|dom\ann;dom\bob"
                                    // resolves Sales and adds dom\ann and dom\bob. Claims group
                                    // names (@c:) are exempt because they contain | themselves.
                                    int j2 = groupFilter.IndexOf("|");
                                    string adHocGroup = groupFilter.Substring(j2 + 1);

                                    string[] adHocGroups = adHocGroup.Split(';');

                                    groupFilter = groupFilter.Substring(0, j2);

                                    for (int Y = 0; Y < adHocGroups.Length; Y++)
                                    {
                                        if (trace) dmp += "<li>AD OneOff=" + adHocGroups[Y];

                                        GroupMemberNames.Add(adHocGroups[Y].ToLower());
                                    }
                                }



                                if (doImp)
                                {
                                    string ProcAccount = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                                    string ThreadAccount = System.Threading.Thread.CurrentPrincipal.Identity.Name;
                                    if (trace) dmp += "<li>Acounts A=" + ProcAccount + "; " + ThreadAccount;

                                    // Runs the lookup as the application pool account. The trace
                                    // lines before and inside the block show which identities are
                                    // in effect.
                                    SPSecurity.RunWithElevatedPrivileges(delegate()
                                    {
                                        ProcAccount = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                                        ThreadAccount = System.Threading.Thread.CurrentPrincipal.Identity.Name;

                                        if (trace) dmp += "<li>Acounts B=" + ProcAccount + "; " + ThreadAccount;

                                        // Site and web are reopened inside the elevated block,
                                        // because objects taken from SPContext keep the request
                                        // user's rights.
                                        using (SPSite mySite = new Microsoft.SharePoint.SPSite(myWeb.Site.Url))
                                        {
                                            using (SPWeb eWeb = mySite.OpenWeb())
                                            {
                                                try
                                                {
                                                    // Each ;-separated entry carries one leading
                                                    // character (the @), which is dropped before the
                                                    // display-name match.
                                                    string[] myGroupArray = groupFilter.Split(';');
                                                    for (int i1 = 0; i1 < myGroupArray.Length; i1++)
                                                    {
                                                        if (trace) dmp += "<li>AD Group=" + myGroupArray[i1];

                                                        SPUserCollection users = eWeb.AllUsers;

                                                        string LegacyName = myGroupArray[i1].Substring(1).ToLower();

                                                        string Accounts = "";

                                                        foreach (SPUser u in users)
                                                        {
                                                            if (u.IsDomainGroup)
                                                            {
                                                                if (trace) dmp += "<li>Domain Group=" + u.LoginName + " | " + u.Name;

                                                                if (u.Name.ToLower() == LegacyName)
                                                                {
                                                                    Accounts = u.LoginName;
                                                                    if (trace)
                                                                    {
                                                                        dmp += "<li>Domain Group SID found..";
                                                                    }
                                                                    break;
                                                                }
                                                            }
                                                        }

                                                        // A name that matches no domain group in the web's
                                                        // user list adds nothing and raises no message.
                                                        if (!string.IsNullOrEmpty(Accounts))
                                                        {
                                                            SPPrincipalInfo[] members = SPUtility.GetPrincipalsInGroup(eWeb, Accounts, 3999, out maxCount);

                                                            foreach (SPPrincipalInfo m in members)
                                                            {
                                                                if (trace) dmp += "<li>AD Group (elevated)=" + m.DisplayName + "; " + m.LoginName;

                                                                // With suppressDomain the text after the first
                                                                // backslash is kept, so dom\jdoe gives jdoe. A name
                                                                // without a backslash stays whole, because IndexOf
                                                                // returns -1 and the substring starts at 0.
                                                                GroupMemberNames.Add((suppressDomain ? m.LoginName.Substring(m.LoginName.IndexOf("\\") + 1) : m.LoginName).ToLower());
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception e123)
                                                {
                                                    lit += "<br>AD Group Filter Error (elevated): " + e123.Message;

                                                    if (trace) dmp += "<li>AD elevated Error:" + e123.StackTrace;

                                                    // This return ends only the elevated delegate, so
                                                    // OnPreRender carries on with the members gathered
                                                    // so far.
                                                    return;
                                                }
                                            }
                                        }
                                    });
                                }
                                else // !@@
                                {
                                    try
                                    {
                                        string[] myGroupArray = groupFilter.Split(';');

                                        for (int i1 = 0; i1 < myGroupArray.Length; i1++)
                                        {
                                            // Each entry loses its first character before
                                            // ResolveGroup, which expects the bare name. An error
                                            // in any group stops OnPreRender.
                                            ResolveGroup(myWeb, myGroupArray[i1].Substring(1), suppressDomain);
                                        }

                                    }
                                    catch (Exception e4)
                                    {
                                        lit += "<br>AD Group Filter Error:" + e4.Message;
                                        return;
                                    }
                                }
                            }
                            else if (groupFilter.StartsWith("$"))
                            {
                                // $ entries are domain\group names looked up directly in the
                                // directory. Members of nested groups are returned too.
                                string[] myGroupArray = groupFilter.Substring(1).Split(';');
                                for (int i1 = 0; i1 < myGroupArray.Length; i1++)
                                {
                                    if (trace) dmp += "<li>resolving group via Find:" + myGroupArray[i1];

                                    try
                                    {
                                        // Impersonate switches to the application's process
                                        // identity for the directory query and reverts when the
                                        // using block ends.
                                        using (System.IDisposable Imp = System.Web.Hosting.HostingEnvironment.Impersonate())
                                        {
                                            string domain = "";
                                            string groupID = "";

                                            // Without a backslash, the domain and the group name
                                            // both stay empty.
                                            int k3 = myGroupArray[i1].IndexOf("\\");
                                            if (k3 > 0)
                                            {
                                                domain = myGroupArray[i1].Substring(0, k3);
                                                groupID = myGroupArray[i1].Substring(k3 + 1);
                                            }

                                            if (trace) dmp += "|" + domain + "|" + groupID;

                                            System.DirectoryServices.AccountManagement.PrincipalContext MyPC = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain,domain);

                                            System.DirectoryServices.AccountManagement.GroupPrincipal oGroupPrincipal = System.DirectoryServices.AccountManagement.GroupPrincipal.FindByIdentity(MyPC, System.DirectoryServices.AccountManagement.IdentityType.Name, groupID);

                                            if (oGroupPrincipal != null)
                                            {
                                                foreach (System.DirectoryServices.AccountManagement.Principal p in oGroupPrincipal.GetMembers(true)) // true= recursive
                                                {
                                                    if (trace) dmp += "<br> - " + p.SamAccountName;
                                                    // Members are stored as lower-cased account names:
                                                    // jdoe with suppressDomain, otherwise prefixed with
                                                    // the domain, as in dom\jdoe.
                                                    if (suppressDomain)
                                                    {
                                                        GroupMemberNames.Add(p.SamAccountName.ToLower());
                                                    }
                                                    else
                                                    {
                                                        GroupMemberNames.Add((domain.ToLower() + "\\" + p.SamAccountName.ToLower()));
                                                    }
                                                }
                                                oGroupPrincipal.Dispose();
                                                MyPC.Dispose();
                                            }
                                            else
                                            {

                                                dmp += "<br>Group is empty";

                                            }
                                        }
                                    }
                                    catch (Exception erp)
                                    {
                                        lit +="<br>AD Group Filter Find Error: " + erp.Message;
                                        return;
                                    }
                                }
                            }
                            else
                            {

                                bool elevated = false;

                                // A /elevated suffix applies to the whole list. Inside it, an
                                // entry ending in /local uses the current web's groups instead of
                                // the root web's.
                                if (groupFilter.EndsWith("/elevated")){
                                    elevated = true;
                                    groupFilter = groupFilter.Replace("/elevated", "");
                                }
                                // resolve "normal" groups
                               if (elevated)
                                {
                                    SPSecurity.RunWithElevatedPrivileges(delegate()
                                    {
                                        using (SPSite mySite = new Microsoft.SharePoint.SPSite(myWeb.Site.Url))
                                        {
                                            try
                                            {
                                                string[] myGroupArray = groupFilter.Split(';');
                                                for (int i1 = 0; i1 < myGroupArray.Length; i1++)
                                                {
                                                    string gf = myGroupArray[i1];

                                                    if (trace) dmp += "<li>resolving group (elevated):" + gf;


                                                    SPWeb Web = null;



                                                    if (gf.EndsWith("/local"))
                                                    {
                                                        gf = gf.Replace("/local", "");
                                                        Web = mySite.OpenWeb(SPContext.Current.Web.ID);
                                                    }
                                                    else
                                                    {
                                                        Web = mySite.RootWeb;
                                                    }



                                                    // The indexer throws for an unknown group name. That
                                                    // ends the elevated block with a message, and
                                                    // members gathered before it remain.
                                                    SPGroup MyGroup = Web.Groups[gf];


                                                    foreach (SPUser u in MyGroup.Users)
                                                    {

                                                        string LoginName = u.LoginName;
                                                        if (trace) dmp += "<li>-" + u.Name + "; " + LoginName;

                                                        if (LoginName.Contains("w|"))
                                                        {
                                                            int j2 = LoginName.LastIndexOf("w|");
                                                            LoginName = LoginName.Substring(j2 + 2);
                                                        }

                                                        GroupMemberNames.Add(LoginName.ToLower());

                                                    }
                                                }
                                            }
                                            catch (Exception e99)
                                            {
                                                lit += "<br><span style='white-space:nowrap;color:red'>Group Filter Error:</span> " + e99.Message;
                                                return;
                                            }
                                        }
                                    });
                                }
                                else
                                {
                                    // non elevated

                                    try
                                    {
                                        string[] myGroupArray = groupFilter.Split(';');
                                        for (int i1 = 0; i1 < myGroupArray.Length; i1++)
                                        {
                                            // In the plain form each entry is one of three kinds.
                                            // !account is added directly, #number finds a group by
                                            // ID (for example #12), and anything else is a group
                                            // name in the current web. Claims prefixes up to the
                                            // last w| are removed from member logins.
                                            if (myGroupArray[i1].StartsWith("!")) // account name
                                            {
                                                if (trace) dmp += "<li>adding user:" + myGroupArray[i1].Substring(1);
                                                GroupMemberNames.Add(myGroupArray[i1].Substring(1).ToLower());
                                            }
                                            else
                                            {
                                                if (trace) dmp += "<li>resolving group:" + myGroupArray[i1];

                                                SPGroup MyGroup;

                                                if (myGroupArray[i1].StartsWith("#"))
                                                {
                                                    int GroupID = int.Parse(myGroupArray[i1].Substring(1));
                                                    MyGroup = myWeb.Groups.GetByID(GroupID);
                                                }
                                                else
                                                {
                                                    MyGroup = myWeb.Groups[myGroupArray[i1]];
                                                }

                                                foreach (SPUser u in MyGroup.Users)
                                                {
                                                    string LoginName = u.LoginName;
                                                    if (trace) dmp += "<br>-" + u.Name + "; " + LoginName;

                                                    if (LoginName.Contains("w|"))
                                                    {
                                                        int j2 = LoginName.LastIndexOf("w|");
                                                        LoginName = LoginName.Substring(j2 + 2);
                                                    }

                                                    GroupMemberNames.Add(LoginName.ToLower());
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception e0)
                                    {
                                        lit += "<br>Group Filter Error: " + e0.Message;
                                        return;
                                    }
                                }
                            }
                        }
                        // The list object is cached with an absolute expiry of cacheDuration
                        // minutes and no sliding window, so repeated requests do not extend it.
                        if (cacheDuration > 0 && groupCacheEnabled)
                            { 
                            System.Web.HttpContext.Current.Cache.Insert(cacheKey, GroupMemberNames, null, DateTime.Now.AddMinutes(cacheDuration), TimeSpan.Zero);

                            if (trace) dmp += "<li>Group Data added to cache:" + cacheKey + "/"+GroupMemberNames.Count;

                        }
                    }
                    else
                    {
                        // is Cached

                        GroupMemberNames = (System.Collections.ArrayList)System.Web.HttpContext.Current.Cache[cacheKey];
                        if (trace){
                            dmp += "<li>fetched Group Data from cache:" + cacheKey + "/" + GroupMemberNames.Count;
                            for (int k = 0; k < GroupMemberNames.Count; k++) dmp += "<br>- " + GroupMemberNames[k];

                        }

                    }

                }
            }

            // get Team Members
            string mySiteUrl = "";
            SPServiceContext context = null;

            try
            {
                    // SiteName picks the service context. "current" uses the request's site; any
                    // other value is opened as a site URL and disposed of right after; an empty
                    // value uses the current service context.
                    if (!string.IsNullOrEmpty(_SiteName))
                    {

                        SPSite mysite = null;

                        if (_SiteName.ToLower() == "current") 
                        { 
                            mysite = SPContext.Current.Site; 
                        }
                        else 
                        { 
                            mysite = new SPSite(_SiteName); 
                        }


                        context = SPServiceContext.GetContext(mysite);

                        if (_SiteName.ToLower() != "current") mysite.Dispose();
                    }
                    else
                    {
                        
                        context = SPServiceContext.Current;
                    }

            }
            catch (Exception e2)
            {
                // This return ends OnPreRender itself, unlike the returns inside the elevated
                // delegates.
                lit += "<br>Unable to connect to SSP: " + e2.Message;
                return;
            }


            try
            {

                UserProfileManager upman = null;
                HttpContext saveContext = null;

                // Everything that touches profiles runs elevated. HttpContext.Current is cleared
                // first so the UserProfileManager is built from the service context under the
                // elevated identity, not from the request's user. Each exit from the block puts
                // the context back, and the cache is reached through saveContext in the meantime.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {

                    try
                    {

                        saveContext = HttpContext.Current;
                        HttpContext.Current = null;

                        upman = new UserProfileManager(context);

                        mySiteUrl = upman.MySiteHostUrl;

                        if (trace) dmp += "<li>Host URL=" + mySiteUrl;


                        string propertyName = "";
                        try
                        {
                            // Each collected column must be a profile property; Presence is
                            // checked as WorkEmail. An unknown name throws here, records errCode 1
                            // and leaves the delegate before any profile is read.
                            for (int i = 0; i < columns.Length; i++)
                            {
                                propertyName = columns[i];
                                if (propertyName == "Presence") propertyName = "WorkEmail";

                                ColumnNames.Add(upman.Properties.GetPropertyByName(propertyName).DisplayName);
                            }
                        }
                        catch (Exception e3)
                        {
                            if (HttpContext.Current == null && saveContext != null)
                            { HttpContext.Current = saveContext; }

                            lit += "<br>User Profile Property Error for <b>" + propertyName + "</b>: " + e3.Message;
                            errCode = 1;
                            return;
                        }

                        // pick up all user profiles now

                        int profileCount = 0;

                        // Profiles are cached per part, or under one shared key when cacheSetting
                        // is 1, and any search text is appended. A part searching for smith uses
                        // AEupman plus its key part plus /search=smith.
                        string uproCacheKey = "AEupman" + uniqueWebpartID;

                        if (cacheSetting == "1") uproCacheKey = "AESDGlobalCache";

                        if (searchBox || !string.IsNullOrEmpty(profileSearch)) uproCacheKey += "/search=" + (searchBox ? tbox.Text : profileSearch);

                        ArrayList upCol = new ArrayList();

                        // With a duration of 0 the cache is neither read nor written.
                        if (saveContext.Cache[uproCacheKey] == null || cacheDuration == 0)
                        {
                            if (trace) dmp += "<li>getting User Profiles..";

                            // searchEntry

                            if (searchBox)
                            {
                                // An empty search box searches for $$$ instead of listing every
                                // profile.
                                profileSearch = tbox.Text;
                                if (string.IsNullOrEmpty(profileSearch))
                                {
                                    profileSearch = "$$$"; // none

                                }
                            }

                            if (!string.IsNullOrEmpty(profileSearch))
                            {
                                if (trace) dmp += "<li>searching for User Profiles:" + profileSearch;

                                try
                                {
                                    ProfileBase[] foundprofiles = upman.Search(profileSearch);

                                    foreach (ProfileBase up in foundprofiles)
                                    {
                                        if (trace) dmp += "<li>Search profile found:" + up.ID + "=" + up.DisplayName;
                                        upCol.Add(up);
                                    }
                                }
                                catch (Exception es)
                                {
                                    // A search failure restores the context, writes a message and
                                    // leaves the delegate with no rows.
                                    HttpContext.Current = saveContext;
                                    lit += "<br>Search Error:" + es.Message;
                                    return;
                                }

                            }
                            else if (getMemberProfiles)
                            {
                                // In member mode each resolved login is fetched by name. Logins
                                // without a profile are skipped and only traced, and fetching
                                // stops once the loop index reaches maxItems.
                                UserProfile up = null;
                                string profileID = "";
                                for (int k = 0; k < GroupMemberNames.Count; k++)
                                {
                                    try
                                    {
                                        profileID = (string)GroupMemberNames[k];

                                        dmp += "<br>..getting profile of:" + profileID;
                                        up = upman.GetUserProfile(profileID);
                                          
                                        upCol.Add(up);

                                        if (maxItems >0 && k>=maxItems)
                                        {
                                            break;
                                        }
                                    }
                                    catch (Exception eProfile)
                                    {
                                        if (trace) dmp += "..No such user profile!<br>" + eProfile.Message;
                                    }
                                }

                            }
                            else
                            {
                                // Without a search or member mode every profile is enumerated, and
                                // the cache then holds them as one list.
                                IEnumerator userProfileEnumerator = upman.GetEnumerator();

                                userProfileEnumerator.Reset();

                                while (userProfileEnumerator.MoveNext())
                                {
                                    upCol.Add(userProfileEnumerator.Current);
                                }
                            }


                            if (cacheDuration > 0)
                            {
                                saveContext.Cache.Insert(uproCacheKey, upCol, null, DateTime.Now.AddMinutes(cacheDuration), TimeSpan.Zero);
                                if (trace) dmp += "<li>UP added to cache using " + uproCacheKey;
                            }
                        }
                        else
                        {
                            if (trace) dmp += "<li>fetching UP from cache  using " + uproCacheKey;
                            
                            upCol = (ArrayList)saveContext.Cache[uproCacheKey];

                            if (trace) dmp += "<li>UP fetched from cache..";
                        }

                        foreach (UserProfile up in upCol)
                        {
                            profileCount++;

                            bool addRow = true;

                            // Every profile with an account name is recorded for manager lookups
                            // before the group check, so a manager shown by name does not need to
                            // pass the filter.
                            if (up["AccountName"].Value != null)
                                {
                                    AccountNames.Add(up["AccountName"].ToString().ToLower());

                                    string fname = "";
                                    // The full name is the first name, a non-breaking space and
                                    // the last name, as in Ann&nbsp;Lee.
                                    if (up["FirstName"].Value != null) { fname = up["FirstName"].ToString() + "&nbsp;"; }
                                    if (up["LastName"].Value != null) { fname += up["LastName"].ToString(); }

                                    AccountFullNames.Add(fname);

                                }

                            // Rows are trimmed to group members only when a group filter exists
                            // and the profiles were not already fetched member by member.
                            if (!string.IsNullOrEmpty(groupFilter) && !getMemberProfiles && up["AccountName"].Value != null)
                            {
                                // security trimming
                               if (suppressDomain)
                                {
                                    // fix admin etc

                                    string Account = up["AccountName"].ToString().ToLower();

                                    if (!string.IsNullOrEmpty(testUser) && profileCount == 1)
                                    {
                                        Account = testUser.Replace("¦", "|");
                                    }


                                    if (Account.StartsWith("i:")) // claims
                                    {
                                        int j2 = Account.LastIndexOf("|");
                                        if (j2 > 0)
                                        {
                                            Account = Account.Substring(j2 + 1);

                                            j2 = Account.IndexOf("@");
                                            if (j2 > 0)
                                            {
                                                Account = Account.Substring(0, j2);
                                            }

                                        }

                                        if (!GroupMemberNames.Contains(Account))
                                        {
                                            if (trace) dmp += "<li>(ADFS) skipping group member " + Account;
                                            addRow = false;
                                        }
                                    }
                                    else
                                    {
                                        // Windows accounts are compared without the domain, so
                                        // dom\jdoe is checked as jdoe. An account with no
                                        // backslash is kept without any check.
                                        int j2 = Account.IndexOf("\\");

                                        if (j2 > 0)
                                        {
                                            Account = Account.Substring(j2 + 1);

                                            if (!GroupMemberNames.Contains(Account))
                                            {
                                                if (trace) dmp += "<li>(SD) skipping group member " + Account;
                                                addRow = false;
                                            }


                                        }
                                    }

                                }
                                else
                                {


                                    // Without suppressDomain the whole lower-cased account name
                                    // must appear in the member list.
                                    if (!GroupMemberNames.Contains(up["AccountName"].ToString().ToLower())) // not suppress domain
                                    {
                                        if (trace) dmp += "<li>skipping group member " + up["AccountName"].ToString();
                                        addRow = false;
                                    }
                                }
                            }

                            if (addRow)
                            {
                                DataRow myRow = myTable.NewRow();

                                // Values are copied column by column. Multi-valued properties are
                                // joined with a comma and a space, missing values leave the cell
                                // null, and a failing property only adds a message.
                                for (int i1 = 0; i1 < columns.Length; i1++)
                                {
                                    string myCol = columns[i1];

                                    if (myCol == "Presence") myCol = "WorkEmail";

                                    try
                                    {
                                        if (up[myCol].Value != null)
                                        {
                                            string myVal = up[myCol].ToString();

                                            if (up[myCol].Property.IsMultivalued)
                                            {
                                                Microsoft.Office.Server.UserProfiles.UserProfileValueCollection upVC = up[myCol];
                                                myVal = "";
                                                foreach (object o in upVC)
                                                {
                                                    if (myVal.Length > 0) myVal += ", ";
                                                    myVal += o;
                                                }
                                            }
                                            // Writing by column name means a repeated name in
                                            // columns just writes the same cell twice.
                                            myRow[columns[i1]] = myVal;
                                        }
                                    }
                                    catch (Exception e999)
                                    {
                                        lit += "<br>User Profile Property <b>" + myCol + "</b>: " + e999.Message;
                                    }
                                }
                                myTable.Rows.Add(myRow);
                            }   //addrow

                        }

                        // Restored before the empty-result messages, so the context is back for
                        // the rest of the page.
                        HttpContext.Current = saveContext;

                        // With a search box, an empty result reports nothing on first load and "No
                        // entry found" after a postback.
                        if (profileCount == 0)
                        {
                            if (searchBox)
                            {
                                if (Page.IsPostBack)
                                {
                                    lit += "<br>No entry found";
                                }
                            }
                            else
                            {
                                lit += "No User Profiles found";
                            }
                        }
                    }
                    catch (Exception e1)
                    {
                        // Any other failure inside the elevated block restores the context and
                        // records errCode 2.
                        if (HttpContext.Current == null && saveContext != null)
                        { HttpContext.Current = saveContext; }

                        lit += "<br>User Profile Error: " + e1.Message;
                        errCode = 2; return;
                    }
                });
            }
            catch (Exception e0)
            {
                // Reached when the elevation call itself throws; records errCode 3.
                lit += "<br>Error retrieving User Profile: " + e0.Message;
                errCode = 3; return;
            }


            // Sort?

            if (!string.IsNullOrEmpty(mySortBy))
            {
                try
                {
                    // Uses DataView sort syntax, such as "LastName, FirstName DESC". An invalid
                    // expression only adds a message and leaves the rows unsorted.
                    myTable.DefaultView.Sort = mySortBy;
                }
                catch (Exception e5)
                {
                    lit += "<br>Sort Column Error:" + mySortBy + "; " + e5.Message;
                }
            }


            // Property Filter

            
            try
            {
                if (!string.IsNullOrEmpty(propertyFilter))
                {

                    string myFilterClause = propertyFilter;

                    // {k} is removed on postbacks. On first load, the placeholder loop below fills
                    // it from the k query parameter.
                    if (this.Page.IsPostBack)
                    {
                        myFilterClause = myFilterClause.Replace("{k}", "");
                    }

                    // A skills filter expands the connected value into OR'ed LIKE tests, with
                    // single quotes doubled: SQL|C# becomes [SPS-Skills] LIKE '%SQL%' OR
                    // [SPS-Skills] LIKE '%C#%'. Without a value it compares with the literal
                    // 'x$y'.
                    if (myFilterClause.StartsWith("[SPS-Skills]={filter}"))
                    {
                        if (!string.IsNullOrEmpty(myField))
                        {
                            string fV = "";

                            string[] fs = myField.Split('|');
                            for (int i33 = 0; i33 < fs.Length; i33++)
                            {
                                if (!string.IsNullOrEmpty(fV))
                                {
                                    fV += " OR [SPS-Skills]";
                                }
                                fV += " LIKE '%" + fs[i33].Replace("'", "''") + "%'";
                            }

                            myFilterClause = myFilterClause.Replace("={filter}", fV);
                        }
                        else
                        {
                            myFilterClause = myFilterClause.Replace("{filter}", "'x$y'");
                        }

                    }
                    else
                    {
                        // Other filters get the connected value inserted as it is.
                        myFilterClause = myFilterClause.Replace("{filter}",myField);
                    }




                    // {today} becomes a DataView date literal between # signs, written in the
                    // short date format of the current culture.
                    myFilterClause = myFilterClause.Replace("{today}", "#" + DateTime.Today.ToShortDateString() + "#");

                    try
                    {
                        // Only the first {today+N} and the first {today-N} are replaced, with N
                        // parsed as a short. {today+7} becomes the date seven days ahead between #
                        // signs. A bad number only adds a message.
                        if (myFilterClause.Contains("{today+"))
                        {
                            int j = myFilterClause.IndexOf("{today+");
                            int j2 = myFilterClause.IndexOf("}", j + 1);
                            if (j2 > 0)
                            {
                                string nbrDaysS = myFilterClause.Substring(j + 7, j2 - j - 7);

                                if (trace) dmp += "<li>nbrDays=" + nbrDaysS;

                                short nbrDaysI = short.Parse(nbrDaysS);
                                myFilterClause = myFilterClause.Substring(0, j) + "#" + DateTime.Today.AddDays(nbrDaysI).ToShortDateString() + "#" + myFilterClause.Substring(j2 + 1);
                            }
                        }

                        if (myFilterClause.Contains("{today-"))
                        {
                            int j = myFilterClause.IndexOf("{today-");
                            int j2 = myFilterClause.IndexOf("}", j + 1);
                            if (j2 > 0)
                            {
                                string nbrDaysS = myFilterClause.Substring(j + 7, j2 - j - 7);

                                if (trace) dmp += "<li>nbrDays=" + nbrDaysS;

                                short nbrDaysI = short.Parse(nbrDaysS);
                                myFilterClause = myFilterClause.Substring(0, j) + "#" + DateTime.Today.AddDays(-nbrDaysI).ToShortDateString() + "#" + myFilterClause.Substring(j2 + 1);
                            }
                        }

                    }
                    catch (Exception e4)
                    {
                        lit += "Property Filter Date Error:" + myFilterClause + "<br>" + e4.Message;
                    }

                    // Every remaining {name} is replaced by the query value of that parameter with
                    // single quotes doubled, or by nothing when the parameter is missing. The loop
                    // ends when no { remains or a { has no closing }.
                    int jP2 = -1;
                    do
                    {
                        jP2 = myFilterClause.IndexOf("{");

                        if (jP2 >= 0)
                        {
                            int jP3 = myFilterClause.IndexOf("}", jP2 + 1);

                            if (jP3 <= 0) break;

                            string myQueryProp = myFilterClause.Substring(jP2 + 1, jP3 - jP2 - 1);

                            string myValue = System.Web.HttpContext.Current.Request.QueryString[myQueryProp];

                            if (!string.IsNullOrEmpty(myValue))
                            {
                                myValue = myValue.Replace("'", "''");
                            }

                            // A missing accountname falls back to the signed-in user after the
                            // last w|. For user i:0#.w|dom\jdoe, AccountName='{accountname}'
                            // becomes AccountName='dom\jdoe'.
                            if (myQueryProp == "accountname" && string.IsNullOrEmpty(myValue))
                            {
                                myValue = System.Web.HttpContext.Current.User.Identity.Name;

                                if (myValue.Contains("w|"))
                                {
                                    int j2 = myValue.LastIndexOf("w|");
                                    myValue = myValue.Substring(j2 + 2);
                                }
                            }


                            myFilterClause = myFilterClause.Substring(0, jP2) + myValue + myFilterClause.Substring(jP3 + 1);

                            if (trace) dmp += "<li>PropertyFilter=" + myQueryProp + "/" + myValue + "/" + myFilterClause;

                        }
                    }
                    while (jP2 >= 0);

                    if (trace) dmp += "<li>Property Filter=" + myFilterClause;

                    // An invalid expression throws here, which leaves the view unfiltered and adds
                    // a message.
                    myTable.DefaultView.RowFilter = myFilterClause;
                }
            }
            catch (Exception e6)
            {
                lit += "<br>Property Filter Error: " + e6.Message;
            }

            // Output
            DataView myView = myTable.DefaultView;


            int myRowCount = 0;

            string cellWidth = "";

            // nbrcolumns in the query overrides the property. The cell width is the integer share
            // of 100, so 3 columns give 33%.
            nbrColumns = _NbrColumns;
            if (!string.IsNullOrEmpty(this.Page.Request.QueryString["nbrcolumns"]))
            {
                nbrColumns = int.Parse(this.Page.Request.QueryString["nbrcolumns"]);
            }
            
            if (nbrColumns > 0)
            {

                cellWidth = " width=" + (100 / nbrColumns) + "%";
            }

            int presenceNbr = 0;

            // Root web URL of the site collection, used to build user photo page addresses.
            string origin = SPContext.Current.Site.RootWeb.Url;

            if (trace) dmp += "<li>Site Collection URL=" + origin;


            int pageItemNbr = 0;
            int itemNbr = 0;
            // Output stops after 9999 rows, or after maxItems when that is set. itemNbr counts
            // skipped and shown rows alike.
            int itemMax = 9999;
            if (maxItems > 0) itemMax = maxItems;

            totalItemCount = myView.Count;

            if (trace) dmp += "<li>Nbr. profiles found=" + totalItemCount;

            if (totalItemCount == 0) lit += "No users found";

            foreach (DataRowView dv in myView)
            {
                if (paging)
                {
                    if (trace) dmp += "<li>paging check=" + itemNbr + "/" + pageNbr + "/" + pageItemNbr;

                    // Rows before the current page and rows after a full page are skipped but
                    // still counted. With page size 10 on the second page (pageNbr 1), rows 0 to 9
                    // are skipped, 10 to 19 are shown and the rest are skipped.
                    if (itemNbr < pageNbr * _PageSize || pageItemNbr >= _PageSize)
                    {
                        if (trace)
                        {
                            if (pageItemNbr >= _PageSize)
                            { dmp += "..page size reached"; }
                            else { dmp += "..skipping page " + itemNbr; }
                        }

                        itemNbr++;

                        if (itemNbr >= itemMax) break; 
                        continue;
                    }
                }

                string myOut = template;

                if (trace) { myOut = myOut.Replace("/trace", ""); }

                // {PictureURL/L} is rendered like {PictureURL}; gotPic has already recorded the
                // difference.
                myOut = myOut.Replace("{PictureURL/L}", "{PictureURL}");


                // Backslashes become %5C so the account works inside URLs, turning dom\jdoe into
                // dom%5Cjdoe.
                myOut = myOut.Replace("[AccountName]", dv["AccountName"].ToString().Replace("\\", "%5C"));

                string profileAccountName = "";
                // Columns are visited in table order. AccountName comes first and sets
                // profileAccountName for the Office and Location links.
                foreach (DataColumn tC in myTable.Columns)
                {

                    // A column is formatted only while the template still holds one of its
                    // placeholders. The three icon checks are not tied to the current column, so
                    // any column enters while such a placeholder remains.
                    if (myOut.Contains("{" + tC.ColumnName + "}") || myOut.Contains("{" + tC.ColumnName + "/m") || myOut.Contains("{" + tC.ColumnName + "/@") || myOut.Contains("{" + tC.ColumnName + "/photo") || myOut.Contains("{WorkEmail/icon") || myOut.Contains("{Office/icon") || myOut.Contains("{SPS-Location/icon") || myOut.Contains("{" + tC.ColumnName + "/popup"))
                    {

                        try
                        {
                            string replaceStr = dv[tC.ColumnName].ToString();

                            string myOutVal = "";
                            string Regexp = "";

                            if (trace) dmp += "<li>" + tC.ColumnName + "=" + replaceStr;

                            // Presence markup uses the e-mail address as the presence key. Before
                            // version 15 an image calls IMNRC on load. From version 15 on, the
                            // status image gets an id made of the instance number and a running
                            // count, which keeps ids unique on the page.
                            if (tC.ColumnName.ToLower() == "presence")
                            {
                                if (presenceEnabled)
                                {

                                    // https://msdn.microsoft.com/en-us/library/office/jj163968.aspx#bk_2013LyncPresenceStatusImage

                                    string presenceHtml = "<span><img border=0 height=\"12\" src=\"/_layouts/images/imnhdr.gif\" onload=\"IMNRC('" + replaceStr +
      "')\" ShowOfflinePawn=\"1\" alt=\"presence info\" id=\"AETM_pawn_" + replaceStr + "\" >&nbsp;</span>";


                                    if (SPVersion >= 15)
                                    {
                                        presenceNbr++;

                                        presenceHtml = "<span class='ms-imnSpan' style='white-space:nowrap'><a class='ms-imnlink ms-spimn-presenceLink' onclick='IMNImageOnClick(event);return false;' href='#'><span class='ms-spimn-presenceWrapper ms-imnImg ms-spimn-imgSize-10x10'[sty]><img name='imnmark' title='' class='ms-spimn-img ms-spimn-presence-offline-10x10x32' id='imn_" + teamDirectoryInstanceID + "_" + presenceNbr +
                                                        ",type=smtp' alt='Offline' src='/_layouts/15/images/spimn.png' sip='" + replaceStr +
                                                        "' showofflinepawn='1'></span></a>";

                                        string photoCSS = "";

                                        // The /photo variant stretches the status bar to the
                                        // 72-pixel photo height and adds the user's medium photo
                                        // from the user photo page.
                                        if (myOut.Contains("{" + tC.ColumnName + "/photo")) //image
                                        {
                                            photoCSS = " style='margin-right:0px'";
                                            presenceHtml = presenceHtml.Replace("10x10", "8x72");
                                            presenceHtml += "<a onclick='GoToLinkOrDialogNewWindow(this);return false;' href='#'><img style='height: 72px; width: 72px;' src='[picurl]'></a>";
                                            presenceHtml = presenceHtml.Replace("[picurl]", origin + "/_layouts/15/userphoto.aspx?accountname=" + dv["AccountName"].ToString() + "&size=M");
                                        }

                                        presenceHtml = presenceHtml.Replace("[sty]", photoCSS);

                                        presenceHtml += "</span>";
                                    }

                                    myOutVal = presenceHtml;

                                }
                                else
                                    myOutVal = "";


                            }
                            else if (tC.ColumnName.ToLower() == "pictureurl")
                            {

                                if (!string.IsNullOrEmpty(replaceStr) && replaceStr != "&nbsp;")
                                {

                                    if (trace) dmp += "<li>Image=" + replaceStr;

                                    string origIMG = replaceStr;

                                    string replaceLeft = "";

                                    // The stored URL is split at its last slash into folder and
                                    // file name; the file part keeps the slash.
                                    int j5 = replaceStr.LastIndexOf("/");

                                    if (j5 > 0)
                                    {
                                        replaceLeft = replaceStr.Substring(0, j5);
                                        origIMG = replaceStr.Substring(j5);
                                    }


                                    // Picture source priority is: the photo path setting plus the
                                    // file name, then the user photo page, then large thumbnails
                                    // when {PictureURL/L} was used, then a built thumbnail path.
                                    // For .../Profile Pictures/jdoe.jpg the built path is
                                    // .../Profile Pictures/_t/jdoe_jpg.jpg. A stored jdoe_jpg.jpg
                                    // also ends as _t/jdoe_jpg.jpg after the _jpg_jpg fix-up.
                                    if (!string.IsNullOrEmpty(AESDImagePath))
                                    {
                                        replaceStr = AESDImagePath + origIMG; // via  web.config
                                    }
                                    else if (userPhotoProxy)
                                    {
                                        replaceStr = origin + "/_layouts/15/userphoto.aspx?accountname=" + dv["AccountName"].ToString() + "&size=M";
                                    }
                                    else if (gotPic)
                                    {
                                        replaceStr = replaceStr.Replace("_MThumb", "_LThumb");  // from "requested" images
                                    }
                                    else if (_UseThumbnails) // build Thumbnail
                                    {
                                        replaceLeft = replaceLeft.Replace("/_w", "");
                                        
                                        int j6 = origIMG.LastIndexOf(".");
                                        if (j6 > 0)
                                        {
                                            origIMG = origIMG.Remove(j6, 1);
                                            origIMG = origIMG.Insert(j6, "_");
                                        }

                                        replaceStr = replaceLeft + "/_t" + origIMG + ".jpg";

                                        replaceStr = replaceStr.Replace("_jpg_jpg", "_jpg");
                                    }


                                    // In tiles the value closes the src attribute's quote itself
                                    // and appends the detail onclick, so clicking the picture
                                    // opens the dialog.
                                    if (myOut.Contains("{PictureURL") && isTile)
                                    {
                                        myOutVal = replaceStr + "' " + detailScript.Replace("[AccountName]", dv["AccountName"].ToString().Replace("\\", "\\\\"));
                                    }
                                    else
                                    {
                                        myOutVal = replaceStr;
                                    }
                                }
                                else if (!string.IsNullOrEmpty(_DefaultThumbnail))
                                {
                                    // Without a stored picture, the default thumbnail, the farm's
                                    // person image or an embedded avatar resource is used, in that
                                    // order.
                                    myOutVal = _DefaultThumbnail;
                                }
                                else if (SPVersion >= 15)
                                {
                                    myOutVal = "/_layouts/images/person.gif";
                                }
                                else
                                {
                                    myOutVal = this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "EldeRex.avatar.gif");
                                }
                            }
                            else if (tC.ColumnName == "SPS-HireDate")
                            {
                                // Dates are parsed from the cell text. /m gives month and day,
                                // such as March 5 in US English; otherwise the short date is used.
                                // Birthdays always show month and day.
                                if (!string.IsNullOrEmpty(replaceStr))
                                {
                                    DateTime d1 = DateTime.Parse(replaceStr);

                                    if (myOut.Contains("{" + tC.ColumnName + "/m"))
                                    {
                                        myOutVal = String.Format("{0:m}", d1);
                                    }
                                    else
                                    {
                                        myOutVal = String.Format("{0:d}", d1);
                                    }
                                }
                            }
                            else if (tC.ColumnName == "SPS-Birthday")
                            {
                                if (!string.IsNullOrEmpty(replaceStr))
                                {
                                    DateTime d1 = DateTime.Parse(replaceStr);
                                    myOutVal = String.Format("{0:m}", d1);
                                }
                            }
                            else if (tC.ColumnName == "Manager" || tC.ColumnName == "Assistant")
                            {
                                if (replaceStr.IndexOf("\\") >= 0)
                                {
                                    int j7 = AccountNames.IndexOf(replaceStr.ToLower());

                                    if (j7 >= 0 && !string.IsNullOrEmpty(AccountFullNames[j7].ToString()))
                                    {
                                        myOutVal = AccountFullNames[j7].ToString();
                                    }



                                    if (myOut.Contains("{Manager/popup}"))
                                    {
                                        myOutVal = "<a style='color:inherit' " + detailScript.Replace("[AccountName]", replaceStr.Replace("\\", "\\\\")) + ">" + myOutVal + "</a>";
                                    }
                                }
                            }
                            else if (tC.ColumnName == "WorkEmail")
                            {

                                if (!string.IsNullOrEmpty(replaceStr))
                                {
                                    if (myOut.Contains("{WorkEmail/icon"))
                                    {
                                        // Mail values become mailto links that show the email icon
                                        // for /icon and the address itself otherwise.
                                        myOutVal = "<a class=AETMmail href='mailto:" + replaceStr + "'><img src='" + iconPath + "email.gif' border=0 style='vertical-align:text-bottom' title='send mail..'></a>";
                                    }
                                    else
                                    {
                                        myOutVal = "<a class=AETMmail href='mailto:" + replaceStr + "'>" + replaceStr + "</a>";
                                    }
                                }

                            }
                            else if (tC.ColumnName == "Office")
                            {
                                // Office and location link to the person page on the My Site host.
                                // With /icon and an empty value only the marker icon link is
                                // shown; without /icon an empty value produces nothing.
                                if (!string.IsNullOrEmpty(replaceStr))
                                {
                                    if (myOut.Contains("{Office/icon"))
                                    {
                                        myOutVal = "<img src='" + iconPath + "marker.png' border=0 style='cursor:pointer;vertical-align:text-bottom' title='Office'>&nbsp;<a style='color:inherit' target=_blank class=AETMmail title='Office' href='" + mySiteUrl + "Person.aspx?accountname=" + profileAccountName + "'>" + replaceStr + "</a>";
                                    }
                                    else
                                    {
                                        myOutVal = replaceStr;
                                    }
                                }
                                else
                                {
                                    if (myOut.Contains("{Office/icon"))
                                    {
                                        myOutVal = "<a class=AETMmail target=_blank title='Office' href='" + mySiteUrl + "Person.aspx?accountname=" + profileAccountName + "'><img src='" + iconPath + "marker.png' border=0 style='cursor:pointer;vertical-align:text-bottom' title='Office'></a>";
                                    }
                                }
                            }
                            else if (tC.ColumnName == "SPS-Location")
                            {
                                if (!string.IsNullOrEmpty(replaceStr))
                                {
                                    if (myOut.Contains("{SPS-Location/icon"))
                                    {
                                        myOutVal = "<img src='" + iconPath + "marker.png' border=0 style='cursor:pointer;vertical-align:text-bottom' title='Location'>&nbsp;<a style='color:inherit' target=_blank class=AETMmail title='Location' href='" + mySiteUrl + "Person.aspx?accountname=" + profileAccountName + "'>" + replaceStr + "</a>";
                                    }
                                    else
                                    {
                                        myOutVal = replaceStr;
                                    }
                                }
                                else
                                {
                                    if (myOut.Contains("{SPS-Location/icon"))
                                    {
                                        myOutVal = "<a class=AETMmail target=_blank title='Location' href='" + mySiteUrl + "Person.aspx?accountname=" + profileAccountName + "'><img src='" + iconPath + "marker.png' border=0 style='cursor:pointer;vertical-align:text-bottom' title='Location'></a>";
                                    }
                                }
                            }
                            else if (tC.ColumnName == "AccountName")
                            {
                                // Records the account for the columns that follow. /popup shows
                                // the detail link text, with backslashes doubled for the
                                // JavaScript string.
                                profileAccountName = replaceStr;

                                if (myOut.Contains("{AccountName/popup}"))
                                {
                                    myOutVal = "<a style='color:inherit' " + detailScript.Replace("[AccountName]", replaceStr.Replace("\\", "\\\\")) + ">" + detailLink + "</a>";
                                }
                                else
                                {
                                    myOutVal = replaceStr;
                                }
                            }
                            else if (tC.ColumnName == "PreferredName")
                            {
                                // {PreferredName/popup} turns the name itself into the detail
                                // link.
                                if (myOut.Contains("{PreferredName/popup}"))
                                {
                                    myOutVal = "<a style='color:inherit;cursor:pointer' " + detailScript.Replace("[AccountName]", dv["AccountName"].ToString().Replace("\\", "\\\\")) + ">" + replaceStr + "</a>";
                                }
                                else
                                {
                                    myOutVal = replaceStr;
                                }
                            }
                            else
                            {
                                // GENERAL COLUMNS 

                                if (myOut.Contains("{" + tC.ColumnName + "/@"))
                                {
                                    // Regexp Extract

                                    int j3 = myOut.IndexOf("{" + tC.ColumnName + "/@");
                                    // The expression starts right after "{Name/@", three
                                    // characters beyond the column name, and runs to the next }.
                                    j3 += tC.ColumnName.Length + 3;
                                    int j4 = myOut.IndexOf("}", j3);

                                    if (trace) dmp += "<li>Regex=" + j3 + "|" + j4;

                                    if (j4 > 0)
                                    {
                                        Regexp = myOut.Substring(j3, j4 - j3);

                                        if (!string.IsNullOrEmpty(replaceStr))
                                        {

                                            // < and > stand for { and } in the template. With a
                                            // leading ~ the first match is kept, so ~\w+ on
                                            // "Senior Engineer" gives Senior; otherwise every
                                            // match is removed, so \D on "(01) 234" gives 01234.
                                            // No match with ~ leaves the value unchanged.
                                            string newRegexp = Regexp.Replace("<", "{").Replace(">", "}");

                                            if (trace) dmp += "|" + newRegexp + "|" + replaceStr;

                                            if (newRegexp.StartsWith("~"))
                                            {
                                                foreach (Match ItemMatch in Regex.Matches(replaceStr, newRegexp.Substring(1)))
                                                {
                                                    dmp += "|" + ItemMatch.Value;
                                                    replaceStr = ItemMatch.Value;
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                replaceStr = System.Text.RegularExpressions.Regex.Replace(replaceStr, newRegexp, String.Empty);
                                            }
                                        }
                                    }


                                }





                                myOutVal = replaceStr;
                            }


                            // Manage Labels

                            string myLabel = "[" + tC.ColumnName + "=";

                            // A label written as [Name=text] appears only when the column's value
                            // is non-empty. [WorkPhone=Tel: ] shows Tel: in front of a number and
                            // disappears when there is none; the label text cannot contain ].
                            if (myOut.Contains(myLabel))
                            {
                                int posStart = myOut.IndexOf(myLabel);
                                int posEnd = myOut.IndexOf("]", posStart + 1);
                                int d = tC.ColumnName.Length + 2;

                                string thisLabel = myOut.Substring(posStart + d, posEnd - posStart - d);

                                if (trace) dmp += "<li>Label found:" + thisLabel;

                                if (string.IsNullOrEmpty(myOutVal))
                                {
                                    myOut = myOut.Replace(myLabel + thisLabel + "]", "");
                                }
                                else
                                {
                                    myOut = myOut.Replace(myLabel + thisLabel + "]", thisLabel);
                                }
                            }

                            // Every placeholder form of the column gets the same value. The /@
                            // form uses the expression text read above.
                            myOut = myOut.Replace("{" + tC.ColumnName + "}", myOutVal);
                            myOut = myOut.Replace("{" + tC.ColumnName + "/m}", myOutVal);

                            myOut = myOut.Replace("{" + tC.ColumnName + "/@" + Regexp + "}", myOutVal);

                            myOut = myOut.Replace("{" + tC.ColumnName + "/photo}", myOutVal);
                            myOut = myOut.Replace("{" + tC.ColumnName + "/icon}", myOutVal);
                            myOut = myOut.Replace("{" + tC.ColumnName + "/popup}", myOutVal);
                        }
                        catch (Exception e45)
                        {
                            lit += "<br>Column Format Error: " + e45.Message;
                        }

                    }
                }

                // A new table row starts every nbrColumns items and closes the previous one; with
                // 3 columns, rows start at items 0, 3 and 6.
                if (nbrColumns > 0)
                {
                    if (myRowCount % nbrColumns == 0)
                    {
                        if (myRowCount > 0) lit += "</tr>";
                        lit += "<tr>";
                    }

                    myOut = "<td class=AETMcell valign=top" + cellWidth + ">" + myOut + "</td>";
                }

                // Any positive toprow value wraps only the first item.
                if (myRowCount==0 && topLevelItems>0)
                {
                    myOut = "<div class=AETMtoprow style='text-align:center'>" + myOut + "</div>";

                }

                // With nextrow 4, the second-row div opens before item 1 and closes after item 4,
                // where the body-row div opens. Without a grid, that div is closed after the loop.
                if (secondLevelItems > 0)
                {

                    if (myRowCount == 1)
                    {
                        myOut = "<div class=AETMsecondrow style='width:100%;display:inline-block;text-align:center;" + secondRowCss + "'>" + myOut;
                    }
                    else if (myRowCount == secondLevelItems)
                    {
                        myOut += "</div><div class=AETMbodyrow style='display:inline-block;text-align:center'>";
                    }
                }


                myRowCount++;


                lit += myOut;

                // maxItems counts shown items. The itemNbr check below applies the overall cap and
                // counts skipped rows too.
                if (maxItems > 0 && myRowCount >= maxItems)
                {
                    break;
                }

                if (++itemNbr >= itemMax && itemNbr > 0) break;

                pageItemNbr++;

            }



            if (nbrColumns > 0)
            {
                // Pads the last row with empty cells. With 7 items in 3 columns, 7 % 3 = 1, so two
                // filler cells are added. A full row gives nbrTd equal to nbrColumns, which is
                // reset to none.
                int nbrTd = nbrColumns - (myRowCount%nbrColumns);
                if (nbrTd == nbrColumns) nbrTd = 0;

                for (int jx = 1; jx <= nbrTd; jx++)
                {
                    lit += "<td class=AETMcell " + cellWidth + ">&nbsp;</td>";

                }
                lit += "</tr>";
            }else if (secondLevelItems > 0)
            {
                lit += "</div>";   
            }

            if (trace) dmp += "<li>ErrCode=" + errCode;


            // Only a run without a profile-stage error gets the table wrapper and the HTML cache.
            if (errCode == 0)
            {

                if (nbrColumns > 0)
                {
                    // wrap in table with Header / Footer

                    string mytext = "";

                    // A header starting with > becomes a header row spanning all columns, instead
                    // of the paragraph that RenderContents would write.
                    if (_HeaderText.StartsWith(">"))
                    {
                        mytext = "<tr><td style='" + headerCss + "' colspan=" + nbrColumns + ">" + _HeaderText.Substring(1) + "</td></tr>";
                    }

                    int cellPadding = 2;
                    if (isTile) cellPadding = 0;

                    lit = "<table class=AETMcontainer style='border-collapse:collapse;" + _CSSstyle + "' cellpadding=" + cellPadding + " cellspacing=0>" + mytext + lit + "</table>" ;

                    // Only the wrapped grid is cached, including any messages already in lit. The
                    // dialog script is appended later in RenderContents, so it is added again when
                    // the cache is served.
                    if (cacheDuration > 0 && htmlCacheEnabled)
                    {
                        System.Web.HttpContext.Current.Cache.Insert(htmlCacheKey, lit, null, DateTime.Now.AddMinutes(cacheDuration), TimeSpan.Zero);
                        if (trace) dmp += "<li>HTML added to cache:" + htmlCacheKey;
                    }
                }
            }

        }

        /// <summary>
        /// Writes, in order: the header; the cached HTML or the child controls; lit with the
        /// dialog-loading script; the footer; the license text; the style block; the iframe-resize
        /// script; the tile notice; and the trace list.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            if (isDisabled) return;

            // Trace levels 2 to 79 write nothing.
            if (aeTrace > 1 && aeTrace < 80) return;


            if (trace) dmp += "<li><b>RENDER</b>";

            if (!string.IsNullOrEmpty(_HeaderText) && !_HeaderText.StartsWith(">"))
            {
                // Header prefixes work as follows. > is handled as a table row in OnPreRender, @
                // writes the text raw including the @, and ! writes it raw without the !. Anything
                // else is wrapped in a header paragraph.
                if (_HeaderText.StartsWith("@"))
                {
                    writer.Write(_HeaderText);
                }
                else if (_HeaderText.StartsWith("!")) // custom template
                {
                    writer.Write(_HeaderText.Substring(1));
                }
                else
                {
                    writer.Write("<p class=AETMheader style='margin-top:2px; margin-bottom:3px;" + headerCss + "'>" + _HeaderText + "</p>");
                }
            }

            // When cached HTML is served no child controls exist, so nothing else is rendered
            // ahead of it.
            if (htmlCacheActive)
            {
                lit = (string)System.Web.HttpContext.Current.Cache[htmlCacheKey];
                if (trace) dmp += "<li>HTML fetched from cache:" + htmlCacheKey;
            }
            else if (!string.IsNullOrEmpty(template))
            {

                // With 25 items and page size 10, the last page index is (25-1)/10 = 2. The text
                // then reads Page 1 of 3 on the first page, and next is disabled on page index 2.
                // When everything fits on one page the pager controls are hidden.
                if (paging && totalItemCount > _PageSize && _PageSize >0 ) //do we have a pager
                {
                    if (pageNbr == 0) //the pager is on the first page so no prev link
                    {
                        prev.Enabled = false;
                    }

                    //so no next link
                    if (pageNbr >= (totalItemCount-1) / _PageSize)
                    {
                        next.Enabled = false;
                    }

                    pager.Text = "<span style='" + pagerTextStyle + "'>  Page " + (pageNbr+1) + " of " + (((totalItemCount-1) / _PageSize)+1) + "&nbsp;</span>";
                }
                else if (paging)
                {
                    //we don't have a pager so hide the prev, next & list pages text
                    prev.Visible = false;
                    pager.Visible = false;
                    next.Visible = false;
                }


                // The child controls (search box and pager) are written before the list, so they
                // appear above it.
                EnsureChildControls();
                RenderChildren(writer);
            }

            if (SPVersion >= 15)
            {
                lit += "<script type=\"text/javascript\">\n";

                // Asks the script-on-demand loader to load sp.ui.dialog.js, so the detail links
                // can call showModalDialog.
                lit += "SP.SOD.executeFunc('sp.ui.dialog.js', 'SP.UI.ModalDialog.showModalDialog', null);\n";

                lit += "</script>\n";
            }

            writer.Write(lit);

            if (!string.IsNullOrEmpty(_FooterText))
            {
                writer.Write(_FooterText);
            }

            if (lic != "")
            {
                writer.Write("<br>" + lic);
            }

            // Each render prepends the default cell padding rule. With no grid, the CSSstyle
            // property goes into the style block because there is no table to carry it.
            cssStyle =".AETMcell {padding-bottom:5px} " + cssStyle;

            if (nbrColumns == 0) { cssStyle += " " + _CSSstyle; } // to body

            writer.Write("<style>" + cssStyle + "</style>"); //area for custom css

            if (isSPFx)
            {
                string myIfr = HttpUtility.JavaScriptStringEncode(System.Web.HttpContext.Current.Request.QueryString["ifr"]);

                string s = "<script type=\"text/javascript\">\n";
                // On load, the page sets the height of the parent's iframe with id AEIF_ plus the
                // ifr value to this part's scroll height. The value is JavaScript-encoded because
                // it sits inside a script string.
                s += "window.onload=function() {window.parent.document.getElementById('AEIF_" + myIfr + "').height=document.getElementById('" + this.ClientID + "').scrollHeight};\n";
                s += "</script>\n";
                writer.Write(s);
            }

            if (isTile && Licensed==0)
            {
                writer.Write("<div style='clear:both;font-size:12px;line-height:17px;box-sizing:border-box;width:100%;margin-top:6px;background:#eee;padding:8px'><a href='http://www.vendor.example/apps/page.asp?Q=5819' target=_blank><font color=#c00>Evaluation Version</font></a><br>&copy; 2023 <a href='http://www.vendor.example' target=_blank>SAMPLE VENDOR LTD</a></div>");
            }


            // The trace list appears only for site administrators. It is HTML-encoded and then the
            // li, br and b tags are restored, so the structure renders while any other text shows
            // literally.
            if (trace && SPContext.Current.Web.UserIsSiteAdmin)
            {
                dmp = HttpUtility.HtmlEncode(dmp).Replace("&lt;li&gt;", "<li>").Replace("&lt;br&gt;", "<br>").Replace("&lt;b&gt;", "<b>").Replace("&lt;/b&gt;", "</b>");
                writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em;clear:both'>" + dmp + "</ul>");
            }
        }
    }
}

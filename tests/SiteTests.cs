/*
 * Integration tests that run the example site and compare whole page outputs as strings. Site
 * walks up from the test output folder to the first folder holding example/start and runs it with
 * bash. It takes the base address from the first stdout line that starts with "Site: ". It then
 * retries Get.aspx once a second until it answers or five minutes pass. Through IClassFixture,
 * xUnit shares one Site among all SiteTests and disposes it afterwards, which sends SIGTERM to the
 * script.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

// Starts the example site with its start script and stops it after the tests.
public class Site : IDisposable
{
	readonly Process start;
	public string Address;

	public Site()
	{
		string root = AppDomain.CurrentDomain.BaseDirectory;
		// If no parent folder has example/start, GetDirectoryName eventually gives null and
		// Path.Combine throws.
		while (!File.Exists(Path.Combine(root, "example", "start")))
			root = Path.GetDirectoryName(root);
		start = new Process();
		start.StartInfo = new ProcessStartInfo("bash", Path.Combine(root, "example", "start")) { UseShellExecute = false, RedirectStandardOutput = true };
		// Runs on the output-reader thread. Pages are appended straight to the text after the
		// six-character prefix, so the printed address must end in a slash.
		start.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.StartsWith("Site: ")) Address = e.Data.Substring(6); };
		start.Start();
		start.BeginOutputReadLine();
		// A WebException is swallowed only before the deadline. After it the exception escapes,
		// and a script that has exited stops the wait at once.
		for (DateTime end = DateTime.Now.AddMinutes(5); ; Thread.Sleep(1000))
		{
			try
			{
				if (Address != null)
				{
					Get("Get.aspx");
					return;
				}
			}
			catch (WebException) when (DateTime.Now < end)
			{
			}
			if (start.HasExited || DateTime.Now > end)
				throw new Exception("The example site did not start");
		}
	}

	public string Get(string page)
	{
		return new WebClient().DownloadString(Address + page);
	}

	public string Post(string page, string xml)
	{
		WebClient client = new WebClient();
		client.Headers[HttpRequestHeader.ContentType] = "text/xml";
		return client.UploadString(Address + page, xml);
	}

	public void Dispose()
	{
		// Sends SIGTERM to the bash process and then waits at most 30 seconds for it.
		Process.Start("kill", "-TERM " + start.Id).WaitForExit();
		start.WaitForExit(30000);
	}
}

// One test a job, through the example site's pages.
public class SiteTests : IClassFixture<Site>
{
	readonly Site site;

	public SiteTests(Site site)
	{
		this.site = site;
	}

	[Fact]
	public void GetHandlerWritesTheCustomersWithEmptyFieldsForNull()
	{
		// Newlines and the two-space indent are removed so the page compares as one line. Bob's
		// null city and date are expected as empty attributes.
		Assert.Equal("<root fields=\"name|city|joined\" keys=\"name|city|joined\">"
			+ "<e xk=\"1\" a=\"Ann &amp;amp; Co\" b=\"Oslo\" c=\"2024-03-05\" />"
			+ "<e xk=\"2\" a=\"Bob\" b=\"\" c=\"\" />"
			+ "<e xk=\"3\" a=\"Cleo &amp;lt;C&amp;gt;\" b=\"Paris\" c=\"2025-11-20\" /></root>",
			site.Get("Get.aspx").Replace("\n", "").Replace("  <", "<"));
	}

	const string ChangeSet = "<root fields=\"name|city\"><insert xk=\"5\" a=\"Eve\" b=\"Rome\" />"
		+ "<update xk=\"1\" a=\"\" b=\"Bergen\" /><delete xk=\"2\" a=\"Bob\" b=\"\" /></root>";

	[Fact]
	public void SaveHandlerEchoesTheChangeSet()
	{
		// The expected echo is the posted change set with only its fields attribute removed.
		Assert.Equal(ChangeSet.Replace(" fields=\"name|city\"", ""), site.Post("Save.aspx", ChangeSet));
	}

	[Fact]
	public void SaveHandlerReportsProgressAndAnError()
	{
		// The expected answer has two e progress elements and then an er element for record 1, the
		// update whose name is empty.
		Assert.Equal("<root><e a=\"1\" b=\"2\" /><e a=\"2\" b=\"2\" /><er a=\"Record 1 has no &quot;name&quot;\" /></root>",
			site.Post("Save.aspx?progress", ChangeSet));
	}

	[Fact]
	public void ContainerReadsTheChangeSetsOfTwoGrids()
	{
		// Both roots are posted in one roots document. In the second root, a is amount and b is
		// item, following its fields list.
		Assert.Equal("root 0: 1 insert, 1 update, 1 delete\ninsert 5 name=Eve city=Rome\nupdate 1 name= city=Bergen\ndelete 2 name=Bob city=\n"
			+ "root 1: 2 insert, 0 update, 0 delete\ninsert 13 item=Pen \"blue\" amount=9.5\ninsert 14 item=Cup amount=3\n",
			site.Post("Roots.aspx", "<roots>" + ChangeSet + "<root fields=\"amount|item\"><insert xk=\"13\" a=\"9.5\" b=\"Pen &quot;blue&quot;\" />"
				+ "<insert xk=\"14\" a=\"3\" b=\"Cup\" /></root></roots>"));
	}

	[Fact]
	public void HierarchyNestsTheOrdersOnlyWithDetail()
	{
		string head = "<root hTagNames=\"customer|order\" hafields=\"id|name|city\" hbfields=\"item|ordered|amount\">";
		// Without ?detail, xk equals each customer's id. With detail, xk numbers the customers and
		// the nested orders together from 1 to 6, and spaces are written as &#32;.
		Assert.Equal(head + "<a xk=\"1\" a=\"1\" b=\"Ann&#32;&amp;&#32;Co\" c=\"Oslo\"></a><a xk=\"2\" a=\"2\" b=\"Bob\" c=\"\"></a>"
			+ "<a xk=\"3\" a=\"3\" b=\"Cleo&#32;&lt;C&gt;\" c=\"Paris\"></a></root>", site.Get("Tree.aspx"));
		Assert.Equal(head + "<a xk=\"1\" a=\"1\" b=\"Ann&#32;&amp;&#32;Co\" c=\"Oslo\"><b xk=\"2\" a=\"Lamp\" b=\"01-04-2024\" c=\"19.5\"></b>"
			+ "<b xk=\"3\" a=\"Desk\" b=\"12-05-2024\" c=\"120\"></b></a><a xk=\"4\" a=\"2\" b=\"Bob\" c=\"\"></a>"
			+ "<a xk=\"5\" a=\"3\" b=\"Cleo&#32;&lt;C&gt;\" c=\"Paris\"><b xk=\"6\" a=\"Chair\" b=\"01-12-2025\" c=\"45.25\"></b></a></root>",
			site.Get("Tree.aspx?detail"));
	}

	[Fact]
	public void DataCallsReadAndWriteThroughSqlClientAndOdbc()
	{
		// Each data call writes one line, so a change in any call's output fails this one test.
		Assert.Equal("GetDataTable: 1|Ann & Co|Oslo; 2|Bob|; 3|Cleo <C>|Paris; 4|Dan|Roma\n"
			+ "GetDataTable with timeout: 3\n"
			+ "GetDataTableByConnString: Lamp|19.5; Desk|120\n"
			+ "XGetDataTable: Bob\n"
			+ "XGetDataTable by name: 120\n"
			+ "GetDataView: Ann & Co; Bob\n"
			+ "GetDataView by name: Desk\n"
			+ "myLPTesting: Data Source=127.0.0.1,14330;Initial Catalog=example;User ID=example;Password=example\n"
			+ "GetDataTableAS: 1|Ann & Co|Oslo; 2|Bob|; 3|Cleo <C>|Paris; 4|Dan|Roma\n", site.Get("Data.aspx"));
	}
}

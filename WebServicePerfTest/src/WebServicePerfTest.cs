/*
 * Exposes five SOAP web methods that do small, fixed work on their inputs: summing longs,
 * prefixing or joining strings, multiplying doubles, or returning nothing.
 */
using System.Web.Services;
using System.Web.Services.Protocols;

[WebService(Namespace = "http://tempuri.org/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class WebServicePerfTest : System.Web.Services.WebService
{

    public WebServicePerfTest()
    {
    }

    [WebMethod]
    public long TestMethod(long[] array)
    {

        long sum = 0;
        // An empty array returns 0, and a null one throws. In the default unchecked context,
        // overflow wraps silently.
        foreach (long x in array)
            sum += x;

        return sum;
    }

    [WebMethod]
    public string testString(string input)
    {
        // A null input yields just "Response: ", because string concatenation treats null as
        // empty.
        return "Response: " + input;
    }

    [WebMethod]
    public string testStringArray(string[] input)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append("Response: ");
        // Items are joined with no separator, so {"a","b"} gives "Response: ab".
        foreach (string s in input)
        {
            sb.Append(s);
        }
        return sb.ToString();
    }

    [WebMethod]
    public double testDouble(double in1, double in2)
    {
        return in1 * in2;
    }

    [WebMethod]
    public void testNothing()
    {
        return;
    }

}

/*
 * Contract each transport's test fulfils: server hosting, data preparation, client runs, result
 * text.
 */
namespace PerfTests.Tools
{
  interface ITestScenario
  {


    void StartServer(string ipAndport);

    void StopServer();
    void PrepareTestData(int size);

    void TestClient(TestCaseType method, string ipAndport, int count, int size);

    string Result();

  }
}

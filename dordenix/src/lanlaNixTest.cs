/*
 * Runs a database check once at startup: it sets the storage root, ensures a table keyed by ID,
 * inserts a record, renames it, logs it before and after, and disposes the database.
 */
using lanlaNix.LocalServer;
using UnityEngine;

public class lanlaNixTest : MonoBehaviour
{
    DB db;
    DB.AutoBox autoBox;
    // Start is called before the first frame update
    void Start()
    {
        if(db==null)
        {
            Debug.Log(Application.persistentDataPath);
            DB.Root(Application.persistentDataPath);
            db = new DB(1);

            // Maps TestObject to table DB_TEST with its ID field as the key.
            db.GetConfig().EnsureTable<TestObject>("DB_TEST", "ID");

            DB.AutoBox autoBox = db.Open();

            using (IBox cube = autoBox.Cube())
            {
                cube.SelectCount("from DB_TEST where objectname==?", 1);
                cube.Commit();
            }

            autoBox.Insert("DB_TEST", new TestObject { ID = 1, Name = "Andy" });
            // The key is passed as a long to match the type of the ID field.
            TestObject testObj = autoBox.Get<TestObject>("DB_TEST", 1L);
            Debug.Log(JsonUtility.ToJson(testObj));

            testObj.Name = "Kelly";
            // The same object, now named "Kelly", is written back under key 1, so the second read
            // logs the new name.
            autoBox.Update("DB_TEST", testObj);

            testObj = autoBox.Get<TestObject>("DB_TEST", 1L);

            Debug.Log(JsonUtility.ToJson(testObj));
            db.Dispose();
        }

    }

    public class TestObject
    {
        public long ID;
        public string Name;
    }
}

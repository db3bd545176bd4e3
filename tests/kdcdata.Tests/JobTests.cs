using System.IO;
using Xunit;

namespace kdcdata.Tests
{
    // the jobs of `kdcdata OFFICE`, through stubs/office
    public class JobTests
    {
        public JobTests()
        {
            Office.Reset();
        }

        [Fact]
        public void HandPunchTravelsBetweenFoodAndTheMainOffice()
        {
            Office.Sql("delete from personal.employees; delete from personal.handpunch; delete from personal.handpunch_signs;"
                + "delete from handpunch.new_users; delete from handpunch.signs; delete from handpunch.personal__employees;"
                + "insert into personal.employees(id,ssn,firstname,lastname) values(1,'111-11-1111','Ann','Lee'),(2,'222-22-2222','Bob','Ray');"
                + "insert into personal.handpunch values('111-11-1111',2,'A1',NULL),('222-22-2222',2,'B2',x'0102'),('222-22-2222',3,'B3',NULL);"
                + "insert into handpunch.new_users values('111-11-1111',x'AABB');"
                + "insert into handpunch.signs values('111-11-1111','2026-12-01 08:00:00',2),('222-22-2222','2026-12-01 09:00:00',2);");
            Office.Run("FOOD", "FOOD_SERVER");
            Office.Run("TELBELIA", "DEVELOP");
            Assert.Equal("AABB", Office.Scalar("select hex(template) from personal.handpunch where ssn='111-11-1111' and location=2"));
            Assert.Equal(2L, Office.Scalar("select count(*) from personal.handpunch_signs where location=2"));
            Office.Run("FOOD", "FOOD_SERVER");
            Assert.Equal("A1,AABB;B2,0102", Office.Scalar("select group_concat(code,',',hex(template) order by code separator ';') from handpunch.personal__employees"));
            Assert.Equal(0L, Office.Scalar("select count(*) from handpunch.new_users"));
            Assert.Equal(0L, Office.Scalar("select count(*) from handpunch.signs"));
        }
    }
}

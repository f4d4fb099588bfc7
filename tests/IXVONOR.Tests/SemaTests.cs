using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using IXVONOR.Data.Context;
using Xunit;

namespace IXVONOR.Tests
{
    public class SemaTests
    {
        /// <summary>Builds the EF model as IxvonorDbContext does (its DbSets, then OnModelCreating), for SQL Server, without a connection.</summary>
        private class ModelKurucu : IxvonorDbContext
        {
            public ModelKurucu() : base("Data Source=localhost;Initial Catalog=x;Integrated Security=True") { }

            public XDocument Edmx()
            {
                var mb = new DbModelBuilder();
                foreach (var p in typeof(IxvonorDbContext).GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)))
                    mb.RegisterEntityType(p.PropertyType.GetGenericArguments()[0]);
                OnModelCreating(mb);
                var sb = new StringBuilder();
                using (var w = XmlWriter.Create(sb))
                    EdmxWriter.WriteEdmx(mb.Build(new DbProviderInfo("System.Data.SqlClient", "2012")), w);
                return XDocument.Parse(sb.ToString());
            }
        }

        [Fact]
        public void Model_VeritabanisizKurulur_HerVarlikIxvonorTablosunda()
        {
            var tablolar = new ModelKurucu().Edmx().Descendants().Where(e => e.Name.LocalName == "EntitySet" && e.Attribute("Table") != null)
                .Select(e => e.Attribute("Table").Value).ToList();
            Assert.Equal(35, tablolar.Count);
            Assert.All(tablolar, t => Assert.StartsWith("IXVONOR_", t));
        }
    }
}

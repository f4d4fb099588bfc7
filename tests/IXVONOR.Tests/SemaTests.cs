/*
 * Checks that the SQL scripts create every table and column that the Entity Framework model maps
 * to. ModelKurucu builds the model offline and writes it out as EDMX. Tablolar reads the store
 * schema from that EDMX. The test then finds each table's CREATE TABLE block in the joined scripts
 * and looks for each column at the start of a line inside it. Missing tables and table.column
 * pairs are collected, and the list must be empty.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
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
                // Every DbSet<T> property of the context is registered, so the model holds the
                // same entity types as the context.
                foreach (var p in typeof(IxvonorDbContext).GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)))
                    mb.RegisterEntityType(p.PropertyType.GetGenericArguments()[0]);
                // OnModelCreating runs after registration, so its table and column mappings shape
                // the store model that is read later.
                OnModelCreating(mb);
                var sb = new StringBuilder();
                using (var w = XmlWriter.Create(sb))
                    EdmxWriter.WriteEdmx(mb.Build(new DbProviderInfo("System.Data.SqlClient", "2012")), w);
                return XDocument.Parse(sb.ToString());
            }
        }

        /// <summary>Store model: table name and its column names, for every entity set.</summary>
        private static (string Tablo, string[] Kolonlar)[] Tablolar()
        {
            // StorageModels is the store side, so the names read here are table and column names
            // after mapping.
            var ssdl = new ModelKurucu().Edmx().Descendants().First(e => e.Name.LocalName == "StorageModels");
            var tipler = ssdl.Descendants().Where(e => e.Name.LocalName == "EntityType")
                .ToDictionary(e => e.Attribute("Name").Value, e => e.Elements().Where(p => p.Name.LocalName == "Property").Select(p => p.Attribute("Name").Value).ToArray());
            // An EntitySet refers to its type as Self.Name, so the prefix is stripped before the
            // dictionary lookup.
            return ssdl.Descendants().Where(e => e.Name.LocalName == "EntitySet")
                .Select(e => (e.Attribute("Table").Value, tipler[e.Attribute("EntityType").Value.Replace("Self.", "")])).ToArray();
        }

        [Fact]
        public void Scriptler_ModelinHerTablosunuVeKolonunuOlusturur()
        {
            // Walks up from the test output folder until a parent holds IXVONOR.Data; if none
            // does, Parent becomes null and the loop throws.
            var kok = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(kok.FullName, "IXVONOR.Data"))) kok = kok.Parent;
            var sql = string.Join("\n", Directory.GetFiles(Path.Combine(kok.FullName, "IXVONOR.Data", "SQLScripts"), "*.sql").Select(File.ReadAllText));

            var eksik = Tablolar().SelectMany(t =>
            {
                // The lazy match stops at the first newline followed by ")", so a block must close
                // with ")" at the start of a line; the table name goes into the pattern unescaped.
                var m = Regex.Match(sql, @"CREATE TABLE " + t.Tablo + @" \((.*?)\n\)", RegexOptions.Singleline);
                if (!m.Success) return new[] { t.Tablo };
                // A column counts only if it starts a line of the block, after optional spaces,
                // and is followed by whitespace.
                return t.Kolonlar.Where(k => !Regex.IsMatch(m.Groups[1].Value, @"^\s*" + k + @"\s", RegexOptions.Multiline))
                    .Select(k => t.Tablo + "." + k);
            }).ToList();
            Assert.Empty(eksik);
        }
    }
}

/*
 * Builds the EF6 model for the IXVONOR tables in two passes: conventions first, then per-entity
 * settings that override them. The conventions make an int property named LogicalRef the key and
 * give every property without a [Column] attribute its upper-cased name as its column name. The
 * Entity calls then bind each class to its table, declare the foreign keys behind the navigation
 * properties, and rename the few columns whose script names differ from the upper-cased property
 * name.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Reflection;
using IXVONOR.Core.Entities;

namespace IXVONOR.Data.Context
{
    /// <summary>
    /// Varlıkların IXVONOR_* tablolarına eşlenmesi (SQLScripts/001_Tablolar.sql ile aynı adlar).
    /// Her varlığın anahtarı LOGICALREF; diğer kolonlar özellik adlarının büyük harflisidir.
    /// </summary>
    public partial class IxvonorDbContext
    {
        /// <summary>
        /// EF6 runs this when it first builds the model for this context type and caches the
        /// result, so later contexts reuse the same mapping.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // The name match is exact and case-sensitive, so a property called LOGICALREF gets no
            // key from this rule; such an entity would fall back to EF's default key discovery.
            modelBuilder.Properties<int>().Where(p => p.Name == "LogicalRef").Configure(p => p.IsKey());
            // Kolonlar scriptlerdeki gibi büyük harfle (Turkish_CI_AS harmanlamasında i ≠ I); [Column] adları kalır
            modelBuilder.Properties().Where(p => p.GetCustomAttribute<ColumnAttribute>() == null)
                .Configure(p => p.HasColumnName(p.ClrPropertyInfo.Name.ToUpperInvariant()));

            // Each table name is given explicitly because EF's default would be a pluralized class
            // name, and each must match a table in the database exactly.
            modelBuilder.Entity<IxvonorKullanici>().ToTable("IXVONOR_KULLANICILAR");
            modelBuilder.Entity<IxvonorYetki>().ToTable("IXVONOR_YETKILER");
            modelBuilder.Entity<IxvonorEntegrasyon>().ToTable("IXVONOR_ENTEGRASYON");
            modelBuilder.Entity<IxvonorSiparisMaster>().ToTable("IXVONOR_SIPARISMASTER");
            modelBuilder.Entity<IxvonorSiparisDetay>().ToTable("IXVONOR_SIPARISDETAY");
            modelBuilder.Entity<IxvonorCesitler>().ToTable("IXVONOR_CESITLER");
            modelBuilder.Entity<IxvonorKaliteKodlari>().ToTable("IXVONOR_KALITEKODLARI");
            modelBuilder.Entity<IxvonorMakineler>().ToTable("IXVONOR_MAKINELER");
            modelBuilder.Entity<IxvonorPaletler>().ToTable("IXVONOR_PALETLER");
            modelBuilder.Entity<IxvonorTransPaletler>().ToTable("IXVONOR_TRANSPALETLER");
            modelBuilder.Entity<IxvonorPartiler>().ToTable("IXVONOR_PARTILER");
            modelBuilder.Entity<IxvonorSeleler>().ToTable("IXVONOR_SELELER");
            modelBuilder.Entity<IxvonorLojistikFirmasi>().ToTable("IXVONOR_LOJISTIKFIRMASI");
            modelBuilder.Entity<IxvonorPlakalar>().ToTable("IXVONOR_PLAKALAR");
            modelBuilder.Entity<IxvonorSoforler>().ToTable("IXVONOR_SOFORLER");
            modelBuilder.Entity<IxvonorRenkler>().ToTable("IXVONOR_RENKLER");
            modelBuilder.Entity<IxvonorVardiyalar>().ToTable("IXVONOR_VARDIYALAR");
            modelBuilder.Entity<IxvonorGgnLotNolar>().ToTable("IXVONOR_GGNLOTNOLAR");
            modelBuilder.Entity<IxvonorAdresler>().ToTable("IXVONOR_ADRESLER");
            modelBuilder.Entity<IxvonorSezonParametreleri>().ToTable("IXVONOR_SEZONPARAMETRELERI");
            modelBuilder.Entity<IxvonorSezonlar>().ToTable("IXVONOR_SEZONLAR");
            modelBuilder.Entity<IxvonorBolgeler>().ToTable("IXVONOR_BOLGELER");
            modelBuilder.Entity<IxvonorUreticiler>().ToTable("IXVONOR_URETICILER");
            modelBuilder.Entity<IxvonorKiosklar>().ToTable("IXVONOR_KIOSKLAR");
            modelBuilder.Entity<IxvonorIsEmri>().ToTable("IXVONOR_ISEMIRLERI");
            modelBuilder.Entity<IxvonorSiparisPartiler>().ToTable("IXVONOR_SIPARISPARTILER");
            modelBuilder.Entity<IxvonorEvrakTipiKriter>().ToTable("IXVONOR_EVRAKTIPIKRITER");
            modelBuilder.Entity<IxvonorSiparisEkKriter>().ToTable("IXVONOR_SIPARISEKKRITER");
            modelBuilder.Entity<IxvonorIsEmirleriEkKriter>().ToTable("IXVONOR_ISEMIRLERIEKKRITER");
            // AktifModelId must be nullable for this optional link, and a null value means no
            // model is chosen; WithMany with no argument means the model class has no collection
            // pointing back.
            modelBuilder.Entity<IxvonorAiYapilandirma>().ToTable("IXVONOR_AI_YAPILANDIRMA")
                .HasOptional(x => x.AktifModel).WithMany().HasForeignKey(x => x.AktifModelId);
            modelBuilder.Entity<IxvonorAiModel>().ToTable("IXVONOR_AI_MODELLER");
            // This link is required: every AI permission row needs a KullaniciId that points to a
            // user.
            modelBuilder.Entity<IxvonorAiKullaniciYetkisi>().ToTable("IXVONOR_AI_KULLANICIYETKILERI")
                .HasRequired(x => x.Kullanici).WithMany().HasForeignKey(x => x.KullaniciId);
            modelBuilder.Entity<IxvonorAiSohbet>().ToTable("IXVONOR_AI_SOHBETLER")
                .HasRequired(x => x.Kullanici).WithMany().HasForeignKey(x => x.KullaniciId);
            // Each message belongs to one chat through SohbetId, and each chat to one user, giving
            // the chain message, chat, user.
            modelBuilder.Entity<IxvonorAiMesaj>().ToTable("IXVONOR_AI_MESAJLAR")
                .HasRequired(x => x.Sohbet).WithMany().HasForeignKey(x => x.SohbetId);

            // Projenin SQL'inde başka adla geçen kolonlar
            modelBuilder.Entity<IxvonorHareketler>().Property(x => x.Satisildi).HasColumnName("SATILDI");
            // These explicit names override the upper-case convention, which would give
            // SIPARISPARTILERI here and SATISILDI for Satisildi above, while the scripts use
            // SIPARISPARTILER and SATILDI.
            modelBuilder.Entity<IxvonorYetki>().Property(x => x.SiparisPartileri).HasColumnName("SIPARISPARTILER");

            // Sezon bağlantıları SEZONID kolonu üzerinden (isteğe bağlı)
            modelBuilder.Entity<IxvonorHareketler>().HasOptional(x => x.SezonRef).WithMany().HasForeignKey(x => x.SezonId);
            // All of these optional season links use the SEZONID column; SezonId must be nullable,
            // and a null value leaves the row outside any season.
            modelBuilder.Entity<IxvonorBolgeler>().HasOptional(x => x.Sezon).WithMany().HasForeignKey(x => x.SezonId);
            modelBuilder.Entity<IxvonorCesitler>().HasOptional(x => x.Sezon).WithMany().HasForeignKey(x => x.SezonId);
            modelBuilder.Entity<IxvonorKaliteKodlari>().HasOptional(x => x.Sezon).WithMany().HasForeignKey(x => x.SezonId);
            modelBuilder.Entity<IxvonorRenkler>().HasOptional(x => x.Sezon).WithMany().HasForeignKey(x => x.SezonId);
            modelBuilder.Entity<IxvonorSezonParametreleri>().HasOptional(x => x.Sezon).WithMany().HasForeignKey(x => x.SezonId);
        }
    }
}

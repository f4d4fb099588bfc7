/*
 * Entity Framework 6 context that exposes one DbSet per table and, on each SaveChanges or
 * SaveChangesAsync(CancellationToken) call, rewrites string values on selected entities before
 * handing off to the base save. Both constructors switch off the database initializer, so first
 * use does not create or check the schema. The rewrite walks the change tracker and keeps only
 * added or modified entries whose runtime type is in a static type set. It then replaces each
 * non-blank string property with the result of MetinYardimcisi.BuyukHarf.
 */
using System;
using System.Data.Entity;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Helpers;

namespace IXVONOR.Data.Context
{
    /// <summary>
    /// EntityFramework 6 DbContext.
    /// Initializer SetInitializer(null) ile bastirilir.
    /// </summary>
    public partial class IxvonorDbContext : DbContext
    {
        /// <summary>
        /// Reads the connection string named IxvonorConnection from the application configuration.
        /// </summary>
        public IxvonorDbContext()
            : base("name=IxvonorConnection")
        {
            // Passing null removes any initializer for this context type, so first use does not
            // try to create, seed or validate the database; the setting is static per type, so
            // each constructor only repeats it.
            Database.SetInitializer<IxvonorDbContext>(null);
        }

        /// <summary>
        /// Verilen baglanti dizesi ya da baglanti adi ile olusturur.
        /// </summary>
        public IxvonorDbContext(string connectionString) : base(connectionString)
        {
            // Same initializer setting as the parameterless constructor, so contexts built either
            // way behave alike.
            Database.SetInitializer<IxvonorDbContext>(null);
        }

        /// <summary>
        /// ChangeTracker'da Added/Modified durumundaki entity'lerin tüm dize
        /// property'lerini SaveChanges öncesi büyük harfe çevirir.
        /// _buyukHarfeNormalizeTipleri listesinde olmayan tipler atlanır.
        /// </summary>
        private void TanimlariBuyukHarfeCevir()
        {
            foreach (var giris in ChangeTracker.Entries())
            {
                // Unchanged and Deleted entries are skipped, so only rows about to be inserted or
                // updated are rewritten.
                if (giris.State != EntityState.Added && giris.State != EntityState.Modified)
                    continue;

                // Matching is by exact runtime type through HashSet.Contains, so an instance of a
                // type derived from a listed entity is not matched and keeps its text.
                if (!_buyukHarfeNormalizeTipleri.Contains(giris.Entity.GetType()))
                    continue;

                foreach (var ozellik in giris.CurrentValues.PropertyNames)
                {
                    // The is-check also rejects null, so null values and non-string columns such
                    // as numbers or dates pass through unchanged.
                    if (!(giris.CurrentValues[ozellik] is string)) continue;
                    var deger = (string)giris.CurrentValues[ozellik];
                    // Empty or whitespace-only strings are left as they are rather than passed to
                    // the converter.
                    if (deger == null || string.IsNullOrWhiteSpace(deger)) continue;
                    // Writing into CurrentValues changes the value that the following base save
                    // persists.
                    giris.CurrentValues[ozellik] = MetinYardimcisi.BuyukHarf(deger);
                }
            }
        }

        /// <summary>
        /// Metni büyük harfe çevrilen tanım tabloları (menüdeki Tanımlar grubu).
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<Type> _buyukHarfeNormalizeTipleri = new System.Collections.Generic.HashSet<Type>
        {
            typeof(IxvonorPartiler), typeof(IxvonorAdresler), typeof(IxvonorBolgeler), typeof(IxvonorMakineler),
            typeof(IxvonorVardiyalar), typeof(IxvonorLojistikFirmasi), typeof(IxvonorPlakalar), typeof(IxvonorPaletler),
            typeof(IxvonorTransPaletler), typeof(IxvonorSeleler), typeof(IxvonorKaliteKodlari), typeof(IxvonorCesitler),
            typeof(IxvonorRenkler), typeof(IxvonorGgnLotNolar), typeof(IxvonorUreticiler)
        };

        public override int SaveChanges()
        {
            // Conversion must run before base.SaveChanges, which builds the SQL from current
            // values; running it afterwards would leave the stored rows unconverted.
            TanimlariBuyukHarfeCevir();
            return base.SaveChanges();
        }

        public override System.Threading.Tasks.Task<int> SaveChangesAsync(System.Threading.CancellationToken cancellationToken)
        {
            // Same order as the synchronous path, so asynchronous saves also store the converted
            // text.
            TanimlariBuyukHarfeCevir();
            return base.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Entities whose types are not in _buyukHarfeNormalizeTipleri, such as users, orders,
        /// drivers and the AI tables, are saved with their text as entered.
        /// </summary>
        public DbSet<IxvonorKullanici> Kullanicilar { get; set; }
        public DbSet<IxvonorYetki> Yetkiler { get; set; }
        public DbSet<IxvonorEntegrasyon> Entegrasyonlar { get; set; }
        public DbSet<IxvonorHareketler> Hareketler { get; set; }
        public DbSet<IxvonorSiparisMaster> SiparisMaster { get; set; }
        public DbSet<IxvonorSiparisDetay> SiparisDetay { get; set; }
        public DbSet<IxvonorCesitler> Cesitler { get; set; }
        public DbSet<IxvonorKaliteKodlari> KaliteKodlari { get; set; }
        public DbSet<IxvonorMakineler> Makineler { get; set; }
        public DbSet<IxvonorPaletler> Paletler { get; set; }
        public DbSet<IxvonorTransPaletler> TransPaletler { get; set; }
        public DbSet<IxvonorPartiler> Partiler { get; set; }
        public DbSet<IxvonorSeleler> Seleler { get; set; }
        public DbSet<IxvonorLojistikFirmasi> LojistikFirmalari { get; set; }
        public DbSet<IxvonorPlakalar> Plakalar { get; set; }
        public DbSet<IxvonorSoforler> Soforler { get; set; }
        public DbSet<IxvonorRenkler> Renkler { get; set; }
        public DbSet<IxvonorVardiyalar> Vardiyalar { get; set; }
        public DbSet<IxvonorGgnLotNolar> GgnLotNolar { get; set; }
        public DbSet<IxvonorAdresler> Adresler { get; set; }
        public DbSet<IxvonorSezonParametreleri> SezonParametreleri { get; set; }
        public DbSet<IxvonorSezonlar> Sezonlar { get; set; }
        public DbSet<IxvonorBolgeler> Bolgeler { get; set; }
        public DbSet<IxvonorUreticiler> Ureticiler { get; set; }
        public DbSet<IxvonorKiosklar> Kiosklar { get; set; }
        public DbSet<IxvonorIsEmri> IsEmirleri { get; set; }
        public DbSet<IxvonorSiparisPartiler> SiparisPartileri { get; set; }
        public DbSet<IxvonorEvrakTipiKriter> EvrakTipiKriterler { get; set; }
        public DbSet<IxvonorSiparisEkKriter> SiparisEkKriterler { get; set; }
        public DbSet<IxvonorIsEmirleriEkKriter> IsEmirleriEkKriterler { get; set; }
        public DbSet<IxvonorAiYapilandirma> AiYapilandirma { get; set; }
        public DbSet<IxvonorAiModel> AiModeller { get; set; }
        public DbSet<IxvonorAiKullaniciYetkisi> AiKullaniciYetkileri { get; set; }
        public DbSet<IxvonorAiSohbet> AiSohbetler { get; set; }
        public DbSet<IxvonorAiMesaj> AiMesajlar { get; set; }
    }
}

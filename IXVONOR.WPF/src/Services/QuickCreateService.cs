/*
 * Opens a modal edit dialog to create one lookup or order entity and returns the result.
 * QuickCreate picks a window and a view model for the entity type from two parallel type lists,
 * then shows the window with the view model as its DataContext. When the user confirms, it reads
 * the entity from the view model by reflection and raises OnEntityCreated. ShowQuickCreateDialog
 * runs the same flow and reports only whether an entity came back.
 */
using System;
using System.Reflection;
using System.Windows;
using IXVONOR.Core.Entities;
using IXVONOR.WPF.ViewModels;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.Services
{
    public class QuickCreateService : IQuickCreateService
    {
        /// <summary>
        /// Raised once for each successful creation, synchronously, before QuickCreate returns the
        /// entity.
        /// </summary>
        public event Action<EntityCreatedEventArgs> OnEntityCreated;

        public bool ShowQuickCreateDialog<T>(string title) where T : class, new()
        {
            var result = QuickCreate<T>(title);
            return result != null;
        }

        public T QuickCreate<T>(string title) where T : class, new()
        {
            var dialog = CreateDialog<T>();
            // A type without a mapped dialog returns null without showing anything.
            if (dialog == null) return default(T);

            dialog.Title = title;
            
            var vm = CreateViewModel<T>();
            // A type with a dialog but no view model also returns null. So CreateDialog and
            // CreateViewModel must cover the same types, as they do for all 18 types listed.
            if (vm == null) return default(T);

            dialog.DataContext = vm;

            // ShowDialog blocks until the window closes. It returns true only when the dialog sets
            // DialogResult to true; cancel or close gives false or null, and the method then
            // returns null.
            bool? res = dialog.ShowDialog();
            if (res == true)
            {
                // Takes the first public property whose declared type is exactly T and whose value
                // is non-null. A property typed as a base class or object is not matched, and a
                // null value moves on to the next property. If no property qualifies, no event is
                // raised and null is returned even after OK.
                foreach (var prop in vm.GetType().GetProperties())
                {
                    if (prop.PropertyType == typeof(T))
                    {
                        var entity = prop.GetValue(vm) as T;
                        if (entity != null)
                        {
                            OnEntityCreated?.Invoke(new EntityCreatedEventArgs { Entity = entity, EntityType = typeof(T) });
                            return entity;
                        }
                    }
                }
            }

            return default(T);
        }

        private Window CreateDialog<T>() where T : class, new()
        {
            var type = typeof(T);
            if (type == typeof(IxvonorMakineler)) return new MakineEditView();
            if (type == typeof(IxvonorPartiler)) return new PartiEditView();
            if (type == typeof(IxvonorCesitler)) return new CesitEditView();
            if (type == typeof(IxvonorKaliteKodlari)) return new KaliteKoduEditView();
            if (type == typeof(IxvonorPaletler)) return new PaletEditView();
            if (type == typeof(IxvonorRenkler)) return new RenkEditView();
            if (type == typeof(IxvonorVardiyalar)) return new VardiyaEditView();
            if (type == typeof(IxvonorPlakalar)) return new PlakaEditView();
            if (type == typeof(IxvonorLojistikFirmasi)) return new LojistikFirmaEditView();
            if (type == typeof(IxvonorGgnLotNolar)) return new GgnLotNoEditView();
            if (type == typeof(IxvonorTransPaletler)) return new TransPaletEditView();
            if (type == typeof(IxvonorSeleler)) return new SeleEditView();
            if (type == typeof(IxvonorAdresler)) return new AdresEditView();
            if (type == typeof(IxvonorSezonParametreleri)) return new SezonParametreEditView();
            if (type == typeof(IxvonorBolgeler)) return new BolgeEditView();
            if (type == typeof(IxvonorEntegrasyon)) return new EntegrasyonEditView();
            if (type == typeof(IxvonorSiparisMaster)) return new SiparisMasterEditView();
            if (type == typeof(IxvonorSiparisDetay)) return new SiparisDetayEditView();

            return null;
        }

        private object CreateViewModel<T>() where T : class, new()
        {
            var type = typeof(T);
            if (type == typeof(IxvonorMakineler)) return new MakineEditViewModel();
            if (type == typeof(IxvonorPartiler)) return new PartiEditViewModel();
            if (type == typeof(IxvonorCesitler)) return new CesitEditViewModel();
            if (type == typeof(IxvonorKaliteKodlari)) return new KaliteKoduEditViewModel();
            if (type == typeof(IxvonorPaletler)) return new PaletEditViewModel();
            if (type == typeof(IxvonorRenkler)) return new RenkEditViewModel();
            if (type == typeof(IxvonorVardiyalar)) return new VardiyaEditViewModel();
            if (type == typeof(IxvonorPlakalar)) return new PlakaEditViewModel();
            if (type == typeof(IxvonorLojistikFirmasi)) return new LojistikFirmaEditViewModel();
            if (type == typeof(IxvonorGgnLotNolar)) return new GgnLotNoEditViewModel();
            if (type == typeof(IxvonorTransPaletler)) return new TransPaletEditViewModel();
            if (type == typeof(IxvonorSeleler)) return new SeleEditViewModel();
            if (type == typeof(IxvonorAdresler)) return new AdresEditViewModel();
            if (type == typeof(IxvonorSezonParametreleri)) return new SezonParametreEditViewModel();
            if (type == typeof(IxvonorBolgeler)) return new BolgeEditViewModel();
            if (type == typeof(IxvonorEntegrasyon)) return new EntegrasyonEditViewModel();
            if (type == typeof(IxvonorSiparisMaster)) return new SiparisMasterEditViewModel();
            if (type == typeof(IxvonorSiparisDetay)) return new SiparisDetayEditViewModel();

            return null;
        }
    }

    /// <summary>
    /// Carries the created entity as object together with typeof(T), so a single OnEntityCreated
    /// handler can tell entity types apart.
    /// </summary>
    public class EntityCreatedEventArgs : EventArgs
    {
        public object Entity { get; set; }
        public Type EntityType { get; set; }
    }
}

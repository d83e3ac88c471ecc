/*
 * Lists the hourly services with their rate and tax, and lets a user who holds the
 * "projects.manage" permission add, change or delete them. LoadAsync reads the default currency
 * before fetching the services, and Cells formats each rate in that currency. Adding and changing
 * both go through one PricedDialog; its save callback stores the service and keeps the stored copy
 * in kept.
 */
namespace Work.App;

using Work.Billing;
using Work.Model;
using Work.Storage;

/// <summary>What an hour is billed at. A rate is chosen on an entry, and that entry keeps it when the price changes.</summary>
internal sealed class ServicesWindow : ListWindow<Service> {
	private readonly IWorkStore _store;
	private string _currency="";

	public ServicesWindow(IWorkStore store) : base("Services",700,420,("Service",280),("Rate",110),("Tax",140)) {
		_store=store;
		var manage=store.Can("projects.manage");
		AddButton("Add...",() => EditAsync(null),false,manage);
		AddButton("Change...",() => EditAsync(Selected),true,manage);
		AddButton("Delete",DeleteAsync,true,manage);
		Done();
	}

	protected override async Task<IReadOnlyList<Service>> LoadAsync() { _currency=(await _store.SettingsAsync()).DefaultCurrency; return await _store.ServicesAsync(); }
	protected override string[] Cells(Service s) => [s.Name,Money.Format(s.RateCents,_currency)+"/h",TaxCell(s.TaxName,s.TaxPercent)];
	/// <summary>
	/// A null percent means the service has no tax of its own, so the contract's tax is shown; any
	/// number, zero included, goes to Taxes.Format.
	/// </summary>
	internal static string TaxCell(string name,decimal? percent) => percent is null?"the contract's":Taxes.Format(name,percent);
	protected override bool Same(Service a,Service b) => a.Id==b.Id;

	private async Task EditAsync(Service? service) {
		Service? kept=null;
		// A new Service has Id 0, which makes the title "New service" and leaves the rate field
		// empty.
		var start=service??new Service();
		using var dialog=new PricedDialog(start.Id==0?"New service":start.Name,"Hourly rate",start.Id==0?null:start.RateCents,start.Name,start.TaxName,start.TaxPercent,
			"What an hour of it is billed at, in the currency of the contract it is on.",
			async (name,cents,taxName,taxPercent) => await Dialogs.Try(this,async () => kept=await _store.SaveServiceAsync(start with{Name=name,RateCents=cents,TaxName=taxName,TaxPercent=taxPercent})));
		// kept is set only when the save inside the dialog succeeded, so cancelling or a failed
		// save reloads nothing; the reload reselects the saved row by its Id.
		if(dialog.ShowDialog(this)==DialogResult.OK&&kept is not null) { Changed=true; await ReloadAsync(s => s.Id==kept!.Id); }
	}

	private async Task DeleteAsync() {
		if(Selected is not { } service||!Dialogs.Confirm(this,"Delete the service "+service.Name+"? The lines already made of it keep its name, rate and tax.",false)) return;
		if(await Dialogs.Try(this,() => _store.DeleteServiceAsync(service.Id))) { Changed=true; await ReloadAsync(); }
	}
}

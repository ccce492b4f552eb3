/*
 * Builds one shared set of restaurant services over a single database. Every service receives the
 * same Database, and the dependent ones also get the one SettingsService instance plus the sibling
 * services they call. Callers reach everything through this holder's read-only properties.
 */
using GarraRia.Core.Models;

namespace GarraRia.Core.Services
{
    public class RestaurantServices
    {
        public RestaurantServices(Data.Database db, DeviceSettingsStore device)
        {
            Db = db;
            Settings = new SettingsService(db);
            Users = new UserService(db);
            // Construction order matters: Settings exists before the services that take it, Tables
            // before Orders and Setup, and Orders before Printing.
            Menu = new MenuService(db, Settings);
            Tables = new TableService(db, Settings);
            Orders = new OrderService(db, Settings, Tables);
            Printing = new PrintService(db, Settings, Orders, device);
            Members = new MemberService(db, Settings);
            Reports = new ReportService(db, Settings);
            Setup = new SetupService(db, Settings, Tables, Users);
        }

        public Data.Database Db { get; }
        public SettingsService Settings { get; }
        public UserService Users { get; }
        public MenuService Menu { get; }
        public TableService Tables { get; }
        public OrderService Orders { get; }
        public PrintService Printing { get; }
        public MemberService Members { get; }
        public ReportService Reports { get; }
        public SetupService Setup { get; }
    }
}

using MeltaRo;
using SQLite;
using SQLitePCL;

namespace SubTotal;

static class DatabaseHelper
{
    /// <summary>
    /// Target schema version. A fresh database is stamped with it directly, MigrateDb stops at it,
    /// and ApplyNewDatabase rejects imports above it; adding a migration step means raising this
    /// value and adding a matching block in MigrateDb.
    /// </summary>
    const int DB_MIGRATION_VERSION = 6;

    /// <summary>
    /// Null until Db is first read; the setter disposes the open connection and sets this back to
    /// null, so the next read reopens and re-checks the database.
    /// </summary>
    static SQLiteConnection _db;
    static SQLiteConnection Db
    {
        get
        {
            if (_db == null)
            {
                // FullMutex opens the connection in serialized mode, so this one shared connection
                // can be used from the thread-pool work in ApplyNewDatabase as well as from other
                // callers.
                _db = new SQLiteConnection(App.DatabasePath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true);

                // SQLite reports user_version 0 for a database that has never set it, which is how
                // a newly created file is recognised.
                int dbVersion = _db.ExecuteScalar<int>("PRAGMA user_version");

                // A new database gets every table built from the current model classes, so it is
                // stamped straight at DB_MIGRATION_VERSION rather than walked through the
                // migration steps.
                if (dbVersion == 0)
                {
                    _db.CreateTable<Invoice>();
                    _db.CreateTable<InvoiceItem>();
                    _db.CreateTable<InvoiceAdjustment>();
                    _db.CreateTable<Company>();

                    _db.Insert(new Company { Name = Tools.GetString("MyCompany") });

                    InitInvoiceTypes(_db);

                    _db.Execute($"PRAGMA user_version = {DB_MIGRATION_VERSION}");
                }

                // dbVersion still holds the value read before creation, so a fresh database passes
                // 0 here and MigrateDb matches none of its steps.
                MigrateDb(_db, dbVersion);
            }

            return _db;
        }
        set
        {
            _db?.Dispose();
            _db = value;
        }
    }

    /// <summary>
    /// Creates the InvoiceTypes table and inserts two default types with OrderIndex 0 and 1. Used
    /// both for new databases and by the version-2 migration, which is when the table first
    /// appears.
    /// </summary>
    private static void InitInvoiceTypes(SQLiteConnection db)
    {
        db.CreateTable<InvoiceType>();
        
        // The first default keeps the labels CreateNew gives it; only its color and order are set
        // here, whereas the second has all its labels replaced with the localized estimate
        // wording.
        InvoiceType invoiceInvoiceType = InvoiceType.CreateNew();
        invoiceInvoiceType.Color = "#FF5875F7";
        invoiceInvoiceType.OrderIndex = 0;
        // Invoice is first default
        db.Insert(invoiceInvoiceType);

        // Estimate is second default
        InvoiceType estimateInvoiceType = InvoiceType.CreateNew();
        estimateInvoiceType.Color = "#FF6EDBA9";
        estimateInvoiceType.OrderIndex = 1;
        estimateInvoiceType.Name = Tools.GetString("Estimate");
        estimateInvoiceType.Heading = Tools.GetString("Estimate");
        estimateInvoiceType.InvoiceNo = Tools.GetString("EstimateNo");
        estimateInvoiceType.InvoiceDate = Tools.GetString("EstimateDate");
        db.Insert(estimateInvoiceType);
    }

    /// <summary>
    /// The steps are separate ifs, not else-ifs: each bumps dbVersion and writes it to
    /// user_version, so the next block matches. A version-1 database therefore runs steps 1 through
    /// 5 in one pass and ends at 6. All steps share one transaction, so an exception rolls back
    /// every schema change and version write made in this call.
    /// </summary>
    static void MigrateDb(SQLiteConnection db, int dbVersion)
    {
        // An up-to-date database skips the transaction. Any version outside 1 to 5, such as 0,
        // matches no step and is left unchanged.
        if (dbVersion == DB_MIGRATION_VERSION)
            return;
        
        db.RunInTransaction(() =>
        {
            if (dbVersion == 1)
            {
                // Existing invoices are assigned to company ID 1 through the column default.
                db.Execute("ALTER TABLE Invoices ADD COLUMN CompanyId integer NOT NULL DEFAULT 1");
                db.Execute($"PRAGMA user_version = {++dbVersion}");
            }

            if (dbVersion == 2)
            {
                // Version-2 databases had no invoice types, so the table and its two defaults are
                // created here, and every existing invoice gets InvoiceTypeId 1 through the column
                // default.
                InitInvoiceTypes(db);
                db.Execute("ALTER TABLE Invoices ADD COLUMN InvoiceTypeId integer NOT NULL DEFAULT 1");
                db.Execute($"PRAGMA user_version = {++dbVersion}");
            }

            if (dbVersion == 3)
            {
                db.Execute("ALTER TABLE Companies ADD COLUMN Font blob");
                db.Execute($"PRAGMA user_version = {++dbVersion}");
            }
            
            // DB_MIGRATION_VERSION 4
            if (dbVersion == 4)
            {
                // Add Salutation column to Invoices table
                db.Execute("ALTER TABLE Invoices ADD COLUMN Salutation varchar NOT NULL DEFAULT ''");

                // InvoiceTypes Table: Heading is third column
                // Create duplicate of the invoice type name
                if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM pragma_table_info('InvoiceTypes') WHERE name='Heading'") == 0)
                    db.Execute("ALTER TABLE InvoiceTypes ADD COLUMN Heading DEFAULT ''");
                // The column check above is needed because a database that passed through step 2
                // in this same call got InvoiceTypes from CreateTable, which can already include
                // Heading, and adding an existing column would fail. The copy then runs for every
                // row either way, so headings start out equal to the type names.
                db.Execute("UPDATE InvoiceTypes SET Heading = Name");
                db.Execute($"PRAGMA user_version = {++dbVersion}");
            }
            
            // DB_MIGRATION_VERSION 5
            if (dbVersion == 5)
            {
                // Creates the adjustments table for databases that lack it; fresh databases
                // already created it at setup.
                db.CreateTable<InvoiceAdjustment>();
                db.Execute("ALTER TABLE InvoiceItems ADD COLUMN Unit varchar NOT NULL DEFAULT ''");

                // Only TaxMode is tested, but all five columns are skipped together: if it exists,
                // the table came from CreateTable during step 2 of this pass and already has the
                // full current column set.
                if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM pragma_table_info('InvoiceTypes') WHERE name='TaxMode'") == 0)
                {
                    db.Execute("ALTER TABLE InvoiceTypes ADD COLUMN TaxMode integer");
                    db.Execute("ALTER TABLE InvoiceTypes ADD COLUMN LineItemSum varchar");
                    db.Execute("ALTER TABLE InvoiceTypes ADD COLUMN OrderIndex integer");
                    db.Execute("ALTER TABLE InvoiceTypes ADD COLUMN Unit varchar");
                    db.Execute("ALTER TABLE InvoiceTypes ADD COLUMN ShowUnit integer");

                    // Backfills each existing type: labels localized in that type's own language,
                    // exclusive tax mode, units shown, and OrderIndex numbered in read order. For
                    // example, three types read in order get 0, 1 and 2.
                    int orderIndex = 0;
                    foreach (InvoiceType invoiceType in db.Table<InvoiceType>())
                    {
                        db.Execute("UPDATE InvoiceTypes SET LineItemSum=?,OrderIndex=?,TaxMode=?,Unit=?,ShowUnit=? WHERE InvoiceTypeId=?", Helper.LocalizedString("LineItemSum", invoiceType.Language), orderIndex++, InvoiceType.TaxModeType.EXCLUSIVE, Helper.LocalizedString("Unit", invoiceType.Language), 1, invoiceType.InvoiceTypeId);
                    }
                }
                
                db.Execute($"PRAGMA user_version = {++dbVersion}");
            }
        });
    }
    
    /// <summary>
    /// Holds only the active company's invoices, as loaded by Init; SaveInvoice checks invoice
    /// numbers for uniqueness only against this list.
    /// </summary>
    public static List<Invoice> AllInvoices;
    /// <summary>
    /// Holds every invoice type regardless of company. Init clears and refills this same instance,
    /// so code holding a reference to it sees the reload.
    /// </summary>
    public static SortedObservableCollection<InvoiceType> AllInvoiceTypes = new SortedObservableCollection<InvoiceType>();

    /// <summary>
    /// Reloads everything from the database and then turns off the ListManager filter.
    /// </summary>
    public static void Reset() 
    {
        Init();
        ListManager.DisableFilter();
    }

    /// <summary>
    /// Expects at least one company row. Falls back to the first company by name when the stored
    /// active ID no longer exists, then writes the chosen ID back to Settings.
    /// </summary>
    public static void Init()
    {
        App.MyCompanies = Db.Query<Company>("SELECT * FROM Companies ORDER BY Name");
        App.MyCompany = App.MyCompanies.Find(x => x.ID == Settings.ActiveCompanyId) ?? App.MyCompanies[0];
        Settings.ActiveCompanyId = App.MyCompany.ID;

        // All invoices for specific company and InvoiceType
        Dictionary<int, InvoiceType> idToInvoiceType = Db.Table<InvoiceType>().ToDictionary(x => x.InvoiceTypeId);
        // Only invoices of the active company are loaded. Items and adjustments are read for all
        // invoices, and any group whose invoice is not in this dictionary is skipped by the
        // TryGetValue checks below.
        Dictionary<int, Invoice> idToInvoice = Db.Table<Invoice>().Where(x => x.CompanyId == App.MyCompany.ID).ToDictionary(x => x.InvoiceId);
        IEnumerable<IGrouping<int, InvoiceItem>> allItems = Db.Table<InvoiceItem>().GroupBy(x => x.InvoiceId);
        IEnumerable<IGrouping<int, InvoiceAdjustment>> allAdjustments = Db.Table<InvoiceAdjustment>().GroupBy(x => x.InvoiceId);

        foreach (var invoice in idToInvoice.Values)
        {
            // The dictionary indexer throws if an invoice references a missing type, so every
            // stored invoice must point at an existing InvoiceType. TryDeleteInvoiceType deletes a
            // type's invoices along with it for this reason.
            invoice.InvoiceType = idToInvoiceType[invoice.InvoiceTypeId];
            invoice.InvoiceType.Invoices.Add(invoice);
        }
        foreach (IGrouping<int, InvoiceItem> invoiceItems in allItems)
        {
            if (idToInvoice.TryGetValue(invoiceItems.Key, out Invoice invoice))
            {
                foreach (var item in invoiceItems)
                {
                    item.Invoice = invoice;
                }
                // Each item gets a back-reference to its invoice first; DeleteLineItem later uses
                // that back-reference to reach the invoice's totals and item list.
                invoice.Items.AddRange(invoiceItems);
            }
        }
        foreach (IGrouping<int, InvoiceAdjustment> invoiceAdjustments in allAdjustments)
        {
            if (idToInvoice.TryGetValue(invoiceAdjustments.Key, out Invoice invoice))
            {
                foreach (var adjustment in invoiceAdjustments)
                {
                    // Adjustments are split by Type into the invoice's tax and discount lists; any
                    // other Type value is not attached to the invoice.
                    switch (adjustment.Type)
                    {
                        case AdjustmentType.TAX:
                            invoice.Taxes.Add(adjustment);
                            break;
                        case AdjustmentType.DISCOUNT:
                            invoice.Discounts.Add(adjustment);
                            break;
                    }
                }
            }
        }

        // The InvoiceType objects here were read in this call and have just been given this
        // company's invoices, so they replace whatever the collection held.
        AllInvoiceTypes.Clear();
        foreach (InvoiceType invoiceType in idToInvoiceType.Values)
        {
            AllInvoiceTypes.Add(invoiceType);
        }
        
        AllInvoices = idToInvoice.Values.ToList();

        // Runs after AllInvoices is assigned, since the list manager is reloaded from the new
        // in-memory state; the description cache is then dropped.
        ListManager.ReloadList();
        ListManager.DescriptionCache = null;
    }

    /// <summary>
    /// Changes every loaded type in memory and, through an UPDATE with no WHERE clause, every
    /// InvoiceTypes row, setting the layout to DEFAULT and the font to Roboto.
    /// </summary>
    public static void ResetProFeatures()
    {
        foreach (var invoiceType in AllInvoiceTypes)
        {
            invoiceType.Layout = InvoiceType.LayoutType.DEFAULT;
            invoiceType.Font = "Roboto";
        }
        Db.Execute("UPDATE InvoiceTypes SET Font=?, Layout=?", "Roboto", InvoiceType.LayoutType.DEFAULT);
    }

    /// <summary>
    /// Order matters: assigning null disposes the open connection before the file is deleted, and
    /// after the restart the first Db access creates a new database at version 0.
    /// </summary>
    public static void ResetDatabase()
    {
        SyncManager.ClearCachedAuthToken();
        Db = null;
        System.IO.File.Delete(App.DatabasePath);
        App.Restart();
    }

    /// <summary>
    /// FileShare.ReadWrite allows reading the file while the live connection holds it open. The
    /// GZipStream is disposed in its own block before ToArray so the compressed data is complete;
    /// this output is the format ApplyNewDatabase reads.
    /// </summary>
    public static byte[] GetCompressedDatabaseData()
    {
        using var compressedData = new MemoryStream();
        using var fs = new FileStream(App.DatabasePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using (var zipStream = new System.IO.Compression.GZipStream(compressedData, System.IO.Compression.CompressionMode.Compress))
        {
            fs.CopyTo(zipStream);
        }
        return compressedData.ToArray();
    }

    /// <summary>
    /// Runs on the thread pool. Without merge it replaces the live database with the decompressed
    /// snapshot and returns false. With merge it returns true only when current companies or
    /// invoices were carried into the snapshot. Invalid or newer-version data throws through the
    /// returned task. The objects loaded by Init are not refreshed here.
    /// </summary>
    public static Task<bool> ApplyNewDatabase(Stream compressedStream, bool merge = false)
    {
        return Task.Run(() =>
        {
            if (compressedStream.Position > 0)
            {
                // Rewinds a stream that the caller has already written or read; the GZipStream is
                // opened with leaveOpen true so the caller's stream is not disposed.
                compressedStream.Position = 0;
            }
            using MemoryStream byteStream = new MemoryStream();
            using (var zipStream = new System.IO.Compression.GZipStream(compressedStream, System.IO.Compression.CompressionMode.Decompress, true))
            {
                zipStream.CopyTo(byteStream);
            }
            var length = (int)byteStream.Length;
            // GetBuffer can return an array longer than the data, so only the first length bytes
            // are copied into the SQLite-allocated buffer.
            var byteArray = byteStream.GetBuffer();
            var ptr = raw.sqlite3_malloc64(length);
            System.Runtime.InteropServices.Marshal.Copy(byteArray, 0, ptr, length);

            // There isn't really a need to deserialize planned real DB file first instead of just copying byte[] to DB file,
            // but it is easier to check for invalid DB versions.
            
            using var newDb = new SQLiteConnection("file::memory:", SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Uri | SQLiteOpenFlags.SharedCache, true);
            // FREEONCLOSE and RESIZEABLE let SQLite take ownership of the sqlite3_malloc64 buffer and
            // resize it, since that buffer is never freed here. Size and buffer size are both the
            // decompressed length.
            var deserializeResult = (SQLite3.Result)raw.sqlite3_deserialize(newDb.Handle, "main", ptr, length, length, raw.SQLITE_DESERIALIZE_FREEONCLOSE | raw.SQLITE_DESERIALIZE_RESIZEABLE);
            // If deserialization fails the imported bytes are not a usable database and nothing
            // has been written to the live database yet.
            if (deserializeResult != SQLite3.Result.OK)
            {
                throw SQLiteException.New(deserializeResult, SQLite3.GetErrmsg(newDb.Handle));
            }

            // Newer versions are refused. Older ones are migrated below on the in-memory copy
            // only, so the live database is untouched until the backup step.
            int importDbVersion = newDb.ExecuteScalar<int>("PRAGMA user_version");
            if (importDbVersion > DB_MIGRATION_VERSION)
            {
                var error = $"Database is not compatible (new DB: v{importDbVersion}, app: v{DB_MIGRATION_VERSION}). Please update the app.";
                throw SQLiteException.New(SQLite3.Result.SchemaChngd, error);
            }

            // Migrate db
            MigrateDb(newDb, importDbVersion);
            List<Company> oldCompaniesToMigrate;
            List<Invoice> newInvoices;
            List<Invoice> oldInvoicesToMigrate;

            if (merge)
            {
                // Companies in memory whose IDs are absent from the import are kept. Live invoices
                // from every company are kept unless an imported invoice has the same InvoiceNo
                // and CompanyId. For example, if the live data has numbers 1001 and 1002 for
                // company 1 and the import has 1001 for company 1, only 1002 is carried over.
                var newCompanies = newDb.Table<Company>().ToList();
                oldCompaniesToMigrate = App.MyCompanies.ExceptBy(newCompanies, x => x.ID).ToList();
                newInvoices = newDb.Table<Invoice>().ToList();
                oldInvoicesToMigrate = Db.Table<Invoice>().ToList().Where(x => newInvoices.All(y => x.InvoiceNo != y.InvoiceNo || x.CompanyId != y.CompanyId)).ToList();
                newDb.RunInTransaction(() =>
                {
                    foreach (var oldCompany in oldCompaniesToMigrate)
                    {
                        // The ID is inserted explicitly so carried-over invoices still reference
                        // their company by the same CompanyId.
                        newDb.Execute("INSERT INTO Companies(ID,Name,Address,ContactInfo,PaymentInfo,Color,Logo,Font) VALUES (?,?,?,?,?,?,?,?)", oldCompany.ID, oldCompany.Name, oldCompany.Address, oldCompany.ContactInfo, oldCompany.PaymentInfo, oldCompany.Color, oldCompany.Logo, oldCompany.Font);
                    }
                    foreach (var oldInvoice in oldInvoicesToMigrate)
                    {
                        // A carried-over invoice whose type ID is missing from the import gets
                        // that type copied from AllInvoiceTypes with its ID kept; First throws if
                        // the type is not loaded in memory.
                        bool needsNewInvoiceType = newDb.Find<InvoiceType>(oldInvoice.InvoiceTypeId) == null;

                        if (needsNewInvoiceType)
                        {
                            InvoiceType oldInvoiceType = AllInvoiceTypes.First(x => x.InvoiceTypeId == oldInvoice.InvoiceTypeId);
                            newDb.Execute("INSERT INTO InvoiceTypes(InvoiceTypeId,Name,Heading,Color,Language,Layout,Font,InvoiceNo,InvoiceDate,DueDate,_From,Client,PaymentTerms,PaymentInformation,ContactInformation,SubTotal,TotalSum,LineItemNo,Description,Quantity,Unit,UnitPrice,Tax,LineTotal,ShowLineItemNo,ShowDescription,ShowQuantity,ShowUnit,ShowUnitPrice,ShowTax,ShowLineTotal,TaxMode,LineItemSum,OrderIndex) VALUES (?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)", oldInvoiceType.InvoiceTypeId, oldInvoiceType.Name, oldInvoiceType.Heading, oldInvoiceType.Color, oldInvoiceType.Language, oldInvoiceType.Layout, oldInvoiceType.Font, oldInvoiceType.InvoiceNo, oldInvoiceType.InvoiceDate, oldInvoiceType.DueDate, oldInvoiceType._From, oldInvoiceType.Client, oldInvoiceType.PaymentTerms, oldInvoiceType.PaymentInformation, oldInvoiceType.ContactInformation, oldInvoiceType.SubTotal, oldInvoiceType.TotalSum, oldInvoiceType.LineItemNo, oldInvoiceType.Description, oldInvoiceType.Quantity, oldInvoiceType.Unit, oldInvoiceType.UnitPrice, oldInvoiceType.Tax, oldInvoiceType.LineTotal, oldInvoiceType.ShowLineItemNo, oldInvoiceType.ShowDescription, oldInvoiceType.ShowQuantity, oldInvoiceType.ShowUnit, oldInvoiceType.ShowUnitPrice, oldInvoiceType.ShowTax, oldInvoiceType.ShowLineTotal, oldInvoiceType.TaxMode, oldInvoiceType.LineItemSum, oldInvoiceType.OrderIndex);
                        }

                        // Items and adjustments are read from the live database by the invoice's
                        // old ID before the insert, then pointed at oldInvoice.InvoiceId as it
                        // stands after Insert, so they follow whatever key the invoice row
                        // receives in the imported database.
                        var oldItems = Db.Query<InvoiceItem>("SELECT * FROM InvoiceItems WHERE InvoiceId=?", oldInvoice.InvoiceId);
                        var oldAdjustments = Db.Query<InvoiceAdjustment>("SELECT * FROM InvoiceAdjustments WHERE InvoiceId=?", oldInvoice.InvoiceId);
                        newDb.Insert(oldInvoice);
                        foreach (var oldItem in oldItems)
                        {
                            oldItem.InvoiceId = oldInvoice.InvoiceId;
                            newDb.Insert(oldItem);
                        }
                        foreach (var oldAdjustment in oldAdjustments)
                        {
                            oldAdjustment.InvoiceId = oldInvoice.InvoiceId;
                            newDb.Insert(oldAdjustment);
                        }
                    }
                });
                // Reports whether the merge actually added anything; when neither list has entries
                // the result is the same as a plain replace.
                merge = oldInvoicesToMigrate.Count > 0 || oldCompaniesToMigrate.Count > 0;
            }

            // The SQLite backup API copies the whole in-memory database over the live one's main
            // schema. A step count of -1 copies all pages at once, and errors are read from the
            // live handle afterwards rather than from the return values.
            var backup = raw.sqlite3_backup_init(Db.Handle, "main", newDb.Handle, "main");
            if (backup is null)
            {
                throw SQLiteException.New(SQLite3.GetResult(Db.Handle), SQLite3.GetErrmsg(Db.Handle));
            }

            _ = raw.sqlite3_backup_step(backup, -1);
            _ = raw.sqlite3_backup_finish(backup);

            var result = SQLite3.GetResult(Db.Handle);

            if (result != SQLite3.Result.OK)
            {
                throw SQLiteException.New(result, SQLite3.GetErrmsg(Db.Handle));
            }

            return merge;
        });
    }

    /// <summary>
    /// Duplicate numbers are checked only against AllInvoices, so only against the active company's
    /// invoices. An empty or duplicate number is replaced with a generated one, and a toast shows
    /// the old and new numbers.
    /// </summary>
    public static void SaveInvoice(Invoice invoice)
    {
        invoice.InvoiceNo = invoice.InvoiceNo.Trim();

        if (string.IsNullOrWhiteSpace(invoice.InvoiceNo) || AllInvoices.Any(x => invoice.InvoiceNo == x.InvoiceNo && x != invoice))
        {
            string uniqueInvoiceNo = Helper.GetUniqueInvoiceNo(null);
            Helper.ShowToast(string.Format(Tools.GetString("ResetToUniqueInvoiceNo"), invoice.InvoiceNo, uniqueInvoiceNo), "", true);
            invoice.InvoiceNo = uniqueInvoiceNo;
            // An empty property name tells listeners that all properties may have changed.
            invoice.RaisePropertyChanged("");
        }

        // Items with blank names are stored as "---".
        foreach (var item in invoice.Items.Where(x => string.IsNullOrWhiteSpace(x.Name)))
        {
            item.Name = "---";
            item.RaisePropertyChanged("");
        }

        AddUpdateInvoice(invoice);
    }

    /// <summary>
    /// Saves an invoice and its items, taxes and discounts in one transaction. An existing invoice
    /// has each child updated or inserted according to ExistsInDatabase. A new invoice is inserted
    /// first so its InvoiceId is set before the children copy it. The in-memory lists are updated
    /// only after the transaction, so an exception leaves them unchanged.
    /// </summary>
    public static void AddUpdateInvoice(Invoice invoice)
    {
        invoice.BuyerAddress = invoice.BuyerAddress.Trim();
        invoice.BuyerName = invoice.BuyerName.Trim();
        foreach (var item in invoice.Items)
        {
            item.Name = item.Name.Trim();
        }

        if (invoice.ExistsInDatabase)
        {
            Db.RunInTransaction(() =>
            {
                Db.Update(invoice);
                foreach (var item in invoice.Items)
                {
                    if (item.ExistsInDatabase)
                    {
                        Db.Update(item);
                    }
                    else
                    {
                        Db.Insert(item);
                    }
                }
                foreach (var adjustment in invoice.Taxes)
                {
                    if (adjustment.ExistsInDatabase)
                    {
                        Db.Update(adjustment);
                    }
                    else
                    {
                        Db.Insert(adjustment);
                    }
                }
                foreach (var adjustment in invoice.Discounts)
                {
                    if (adjustment.ExistsInDatabase)
                    {
                        Db.Update(adjustment);
                    }
                    else
                    {
                        Db.Insert(adjustment);
                    }
                }
            });
            ListManager.RearrangeInvoice(invoice);
        }
        else
        {
            Db.RunInTransaction(() =>
            {
                Db.Insert(invoice);
                foreach (var item in invoice.Items)
                {
                    item.InvoiceId = invoice.InvoiceId;
                    Db.Insert(item);
                }
                foreach (var adjustment in invoice.Taxes)
                {
                    adjustment.InvoiceId = invoice.InvoiceId;
                    Db.Insert(adjustment);
                }
                foreach (var adjustment in invoice.Discounts)
                {
                    adjustment.InvoiceId = invoice.InvoiceId;
                    Db.Insert(adjustment);
                }
            });
            AllInvoices.Add(invoice);
            ListManager.AddInvoice(invoice);
            invoice.InvoiceType.Invoices.Add(invoice);
        }
        invoice.NotifyChanged();
    }

    /// <summary>
    /// Only the active company is saved; any other company passed in is ignored without an error.
    /// </summary>
    public static void UpdateCompany(Company company)
    {
        if (company != App.MyCompany)
            return;
        company.Name = company.Name.Trim();
        company.Address = company.Address.Trim();
        company.ContactInfo = company.ContactInfo.Trim();
        company.PaymentInfo = company.PaymentInfo.Trim();

        Db.Update(company);
    }

    public static void AddCompany()
    {
        Company company = new Company { Name = Tools.GetString("MyCompany") };
        Db.Insert(company);
        // Inserting first gives the company its ID before it becomes the active company.
        App.SetActiveCompany(company);
    }

    /// <summary>
    /// Trims the column labels before saving. Updating an existing type invalidates and refreshes
    /// the totals of every invoice attached to it; a new type is inserted and added to
    /// AllInvoiceTypes.
    /// </summary>
    public static void SaveInvoiceType(InvoiceType invoiceType)
    {
        invoiceType.LineItemNo = invoiceType.LineItemNo.Trim();
        invoiceType.Description = invoiceType.Description.Trim();
        invoiceType.Quantity = invoiceType.Quantity.Trim();
        invoiceType.UnitPrice = invoiceType.UnitPrice.Trim();
        invoiceType.Tax = invoiceType.Tax.Trim();
        invoiceType.LineTotal = invoiceType.LineTotal.Trim();

        if (invoiceType.ExistsInDatabase)
        {
            Db.Update(invoiceType);
            invoiceType.RaisePropertyChanged("");
            foreach (var invoice in invoiceType.Invoices)
            {
                invoice.InvalidateTotals();
                invoice.NotifyChanged();
            }
        }
        else
        {
            Db.Insert(invoiceType);
            AllInvoiceTypes.Add(invoiceType);
        }
    }

    /// <summary>
    /// Does nothing for null. After confirmation the invoice is removed from the in-memory lists
    /// before its rows are deleted, and the callback runs last.
    /// </summary>
    public static void TryDeleteInvoice(Invoice invoice, Action callback = null)
    {
        if (invoice == null)
            return;

        Helper.ConfirmDelete(Tools.GetString("DeleteInvoiceConfirmation"),
        () =>
        {
            AllInvoices.Remove(invoice);
            ListManager.RemoveInvoice(invoice);
            invoice.InvoiceType.Invoices.Remove(invoice);
            Db.RunInTransaction(() => DeleteInvoice(invoice));
            callback?.Invoke();
        });
    }

    /// <summary>
    /// Runs no transaction of its own, so callers wrap it in one to delete the invoice, its items
    /// and its adjustments together.
    /// </summary>
    private static void DeleteInvoice(Invoice invoice)
    {
        Db.Delete(invoice);
        Db.Execute("DELETE FROM InvoiceItems WHERE InvoiceId=?", invoice.InvoiceId);
        Db.Execute("DELETE FROM InvoiceAdjustments WHERE InvoiceId=?", invoice.InvoiceId);
    }

    /// <summary>
    /// Asks a second time when invoices are loaded; with none loaded, the deletion runs after the
    /// first confirmation alone.
    /// </summary>
    public static void TryDeleteCompany(Company company, Action callback)
    {
        if (company == null)
            return;

        Helper.ConfirmDelete(Tools.GetString("DeleteCompanyConfirmation"),
            () =>
            {
                var action = () =>
                {
                    Db.RunInTransaction(() =>
                    {
                        Db.Execute("DELETE FROM Companies WHERE ID=?", company.ID);
                        // Removes the company row and the invoices currently loaded in AllInvoices
                        // in one transaction.
                        AllInvoices.ForEach(DeleteInvoice);
                    });
                    App.MyCompanies.Remove(company);
                    // The last company is replaced by a new one, because Init needs at least one.
                    if (App.MyCompanies.Count == 0)
                        AddCompany();
                    else
                        App.SetActiveCompany(App.MyCompanies[0]);
                    callback?.Invoke();
                };

                if (AllInvoices.Count == 0)
                {
                    action();
                    return;
                }

                Helper.ConfirmDelete(Tools.GetString("DeleteCompanyAlertBody"), action);
            });
    }

    public static void DuplicateInvoiceType(InvoiceType invoiceType)
    {
        var duplicate = invoiceType.CreateDuplicate();
        // DefaultIfEmpty(-1) makes the first type get index 0; otherwise the copy goes one past
        // the highest index, so indexes 0, 1 and 3 give 4.
        duplicate.OrderIndex = AllInvoiceTypes.Select(x => x.OrderIndex).DefaultIfEmpty(-1).Max() + 1;
        SaveInvoiceType(duplicate);
    }

    /// <summary>
    /// Refuses to delete the last remaining type. A second confirmation is required when any stored
    /// invoice of any company uses the type, because those invoices are deleted with it.
    /// </summary>
    public static void TryDeleteInvoiceType(InvoiceType invoiceType, Action callback = null)
    {
        if (invoiceType == null)
            return;

        if (AllInvoiceTypes.Count == 1)
        {
            Tools.ShowInfoDialog(Tools.GetString("CannotDeleteLastInvoiceType"), Tools.GetString("Attention"));
            return;
        }

        Helper.ConfirmDelete(Tools.GetString("DeleteInvoiceTypeConfirmation"),
        () =>
        {
            if (Db.Table<Invoice>().Any(x => x.InvoiceTypeId == invoiceType.InvoiceTypeId))
            {
                Helper.ConfirmDelete(Tools.GetString("DeleteInvoiceTypeAlertBody"), Action);
            }
            else
            {
                Action();
            }
        });

        void Action()
        {
            Db.RunInTransaction(() =>
            {
                Db.Execute("DELETE FROM InvoiceTypes WHERE InvoiceTypeId=?", invoiceType.InvoiceTypeId);
                // Items and adjustments of every company's invoices of this template go first,
                // since the loaded invoices are only the active company's; then the invoice rows.
                Db.Execute("DELETE FROM InvoiceItems WHERE InvoiceId IN (SELECT InvoiceId FROM Invoices WHERE InvoiceTypeId=?)", invoiceType.InvoiceTypeId);
                Db.Execute("DELETE FROM InvoiceAdjustments WHERE InvoiceId IN (SELECT InvoiceId FROM Invoices WHERE InvoiceTypeId=?)", invoiceType.InvoiceTypeId);
                Db.Execute("DELETE FROM Invoices WHERE InvoiceTypeId=?", invoiceType.InvoiceTypeId);
                invoiceType.Invoices.ForEach(DeleteInvoice);
            });
            // The in-memory lists are updated only after the transaction has finished.
            AllInvoiceTypes.Remove(invoiceType);
            foreach (var invoice in invoiceType.Invoices)
            {
                AllInvoices.Remove(invoice);
                ListManager.RemoveInvoice(invoice);
            }
            callback?.Invoke();
        }
    }

    /// <summary>
    /// Sets the tax mode in memory only; nothing is written here. The warning appears only if some
    /// stored invoice of any company uses this type, and All is true on an empty table, so no
    /// invoices means no warning.
    /// </summary>
    public static void ChangeTaxMode(InvoiceType invoiceType, bool isNetInvoice)
    {
        invoiceType.TaxMode = isNetInvoice ? InvoiceType.TaxModeType.EXCLUSIVE : InvoiceType.TaxModeType.INCLUSIVE;
        if (Db.Table<Invoice>().All(x => x.InvoiceTypeId != invoiceType.InvoiceTypeId))
        {
            return;
        }
        Tools.ShowInfoDialog(Tools.GetString("ChangeTaxModeWarning"), Tools.GetString("Attention"));
    }

    /// <summary>
    /// An item that was never saved is only removed from memory. Totals are invalidated before the
    /// removal, and the remaining items' order is then re-checked.
    /// </summary>
    public static void DeleteLineItem(InvoiceItem item)
    {
        if (item.ExistsInDatabase)
            Db.Delete(item);

        item.Invoice.InvalidateTotals();
        item.Invoice.Items.Remove(item);
        Helper.EnsureLineItemOrder(item.Invoice.Items);
    }

    /// <summary>
    /// As with line items, only a saved adjustment is deleted from the database, and it is removed
    /// from whichever list matches its Type before the totals are refreshed.
    /// </summary>
    public static void DeleteAdjustment(InvoiceAdjustment adjustment, Invoice invoice)
    {
        if (adjustment.ExistsInDatabase)
            Db.Delete(adjustment);

        switch (adjustment.Type)
        {
            case AdjustmentType.TAX:
                invoice.Taxes.Remove(adjustment);
                break;
            case AdjustmentType.DISCOUNT:
                invoice.Discounts.Remove(adjustment);
                break;
        }
        invoice.InvalidateTotals();
        invoice.NotifyChanged();
    }

    /// <summary>
    /// Writes every loaded invoice type back to the database in one call.
    /// </summary>
    public static void UpdateAllInvoiceTypes()
    {
        Db.UpdateAll(AllInvoiceTypes);
    }
}

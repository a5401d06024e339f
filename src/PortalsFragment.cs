/*
 * Lists the stored sites in a table split into a Trusted section (ApprovedAlways) and an UnTrusted
 * section, and lets the user open a site, re-send data to it or remove it. Each site row carries
 * its GUID in its Tag. Clicks and long clicks copy that GUID into _lastSelectedId, and the context
 * menu, open, re-send and delete paths then read it back through SiteDataManager. Actions that
 * need confirmation show a dialog fragment whose target is this fragment, with one of the
 * request-code constants, and OnActivityResult dispatches on that code. The table is rebuilt from
 * the data file on every resume and after a deletion.
 */
namespace BelvoVik.Tac.TacMobile
{
    using System;
    using Android.App;
    using Android.Content;
    using Android.Graphics;
    using Android.OS;
    using Android.Text;
    using Android.Views;
    using Android.Widget;
    using Core;

    /// <summary>
    /// Portals view/controller. This is the primary landing page of the app.
    /// </summary>
    public class PortalsFragment : Android.Support.V4.App.Fragment
    {
        /// <summary>
        /// Dialog to confirm deletion of site.
        /// </summary>
        const int DialogConfirmDelete = 0;

        /// <summary>
        /// Dialog to confirm re-sending data.
        /// </summary>
        const int DialogConfirmDataSend = 1;

        /// <summary>
        /// Dialog to confirm re-sending data in context of TAC site login type.
        /// </summary>
        const int DialogConfirmDataReSend = 2;

        /// <summary>
        /// Error displayed when problem with re-sending site details.
        /// </summary>
        const int DialogPortalResendError = 3;

        /// <summary>
        /// Dialog to display when site details have been re-sent and OK.
        /// </summary>
        const int DialogPortalResendOk = 4;

        /// <summary>
        /// The GUID of the row last clicked or long clicked.
        /// </summary>
        private string _lastSelectedId;

        /// <summary>
        /// View is being activated.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // The table is not filled here. OnResume calls LoadTableData once the view exists,
            // because LoadTableData finds its widgets through this.View.
            return inflater.Inflate(Resource.Layout.portals, null);
        }

        /// <summary>
        /// Get last selected portal.
        /// </summary>
        private SiteEntry GetSelectedSite()
        {
            // Re-reads the data file on each call, so the result reflects stored state rather than
            // the row as it was drawn. It is null when _lastSelectedId is null or empty, or when
            // no loaded site has that GUID (compared ignoring case).
            return SiteDataManager.LoadByGuid(this._lastSelectedId);
        }

        /// <summary>
        /// View created context menu.
        /// </summary>
        public override void OnCreateContextMenu(IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo)
        {
            base.OnCreateContextMenu(menu, v, menuInfo);
            // v is a row registered in CreateSiteRow, and its Tag holds the site GUID. If that
            // site is no longer loaded, the menu is left empty.
            SiteEntry site = SiteDataManager.LoadByGuid((string)v.Tag);
            if (site == null)
            {
                return;
            }

            var inflater = new MenuInflater(this.Context);
            // Sites that are not ApprovedAlways get the shorter portal_context menu, and
            // ApprovedAlways sites get portal_context_full.
            if (site.ApproveState != SiteApproveState.ApprovedAlways)
            {
                inflater.Inflate(Resource.Menu.portal_context, menu);
                return;
            }

            inflater.Inflate(Resource.Menu.portal_context_full, menu);

        }

        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            Tracer.WriteLine("PortalsFragment.OnActivityResult(). requestCode: " + requestCode + ". resultCode: " + resultCode + ".", TraceLevel.Verbose);

            // Dialog was for re-send data, show result.
            if (requestCode == PortalsFragment.DialogConfirmDataSend || requestCode == PortalsFragment.DialogConfirmDataReSend)
            {
                // Both re-send request codes show a message whatever resultCode is. The outcome is
                // read from the static LastErrorMessage left by the re-send dialog: a non-empty
                // value is shown as the error text, and otherwise a success text is shown.
                if (!string.IsNullOrEmpty(SiteResendDataDialogFragment.LastErrorMessage))
                {
                    UserMessageDialogFragment newFragment = new UserMessageDialogFragment(SiteResendDataDialogFragment.LastErrorMessage);
                    // Request code -1 matches none of the codes checked in this method, so closing
                    // the message dialog leads to no further action here.
                    newFragment.SetTargetFragment(this, -1);
                    Android.Support.V4.App.FragmentTransaction transaction = this.FragmentManager.BeginTransaction();
                    newFragment.Show(transaction, "dialog_fragment");
                }
                else
                {
                    UserMessageDialogFragment newFragment = new UserMessageDialogFragment("Data sent successfully.");
                    newFragment.SetTargetFragment(this, -1);
                    Android.Support.V4.App.FragmentTransaction transaction = this.FragmentManager.BeginTransaction();
                    newFragment.Show(transaction, "dialog_fragment");
                }
            }

            // Dialog was for portal deletion.
            if (requestCode == PortalsFragment.DialogConfirmDelete && resultCode == (int)Result.Ok)
            {
                // Deletion runs only when the confirmation dialog returned Result.Ok. The entry is
                // found by an exact == comparison of its GUID, and DeleteSite then removes every
                // stored entry whose address and GUID both match, ignoring case.
                foreach (SiteEntry portal in SiteDataManager.LoadSites())
                {
                    if (portal.Guid == this._lastSelectedId)
                    {
                        SiteDataManager.DeleteSite(portal.Address, portal.Guid);
                        break;
                    }
                }

                // Refresh table of sites.
                this.LoadTableData();
            }
        }

        /// <summary>
        /// Context menu item selected.
        /// </summary>
        public override bool OnContextItemSelected(IMenuItem item)
        {
            // Each case reads the site through _lastSelectedId, which HandleRowLongClick set just
            // before the menu opened.
            switch (item.ItemId)
            {
                case Resource.Id.portalMenuOpen:
                    this.ViewSite();
                    break;

                case Resource.Id.portalMenuResend:
                    // The re-send dialog gets request code DialogConfirmDataSend, so its result
                    // reaches the re-send branch of OnActivityResult.
                    SiteResendDataDialogFragment dialog = new SiteResendDataDialogFragment(this.GetSelectedSite());
                    dialog.SetTargetFragment(this, PortalsFragment.DialogConfirmDataSend);
                    Android.Support.V4.App.FragmentTransaction resendTransaction = this.FragmentManager.BeginTransaction();
                    dialog.Show(resendTransaction, "dialog_fragment");
                    break;

                // Remove and Update share one path: both ask for confirmation under request code
                // DialogConfirmDelete and, once confirmed, delete the site.
                case Resource.Id.portalMenuRemove:
                case Resource.Id.portalMenuUpdate:
                    SiteRemoveConfirmDialogFragment deleteDialog = new SiteRemoveConfirmDialogFragment();
                    deleteDialog.SetTargetFragment(this, PortalsFragment.DialogConfirmDelete);
                    Android.Support.V4.App.FragmentTransaction deleteTransaction = this.FragmentManager.BeginTransaction();
                    deleteDialog.Show(deleteTransaction, "dialog_fragment");
                    break;
            }

            return base.OnContextItemSelected(item);
        }

        /// <summary>
        /// View site selected in context menu.
        /// </summary>
        private void ViewSite()
        {
            // The approval state is checked again against freshly loaded data, so a site that is
            // no longer ApprovedAlways is not opened even if the menu was built earlier.
            foreach (SiteEntry site in SiteDataManager.LoadSites())
            {
                if (site.Guid == this._lastSelectedId && site.ApproveState == SiteApproveState.ApprovedAlways)
                {
                    Utils.StartUrl(this.Context, false, true, site.Url, site.Url);
                }
            }
        }

        /// <summary>
        /// Called when used goes back to this activity.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();
            // Rebuilding on every resume shows sites that were added or changed while the fragment
            // was paused.
            this.LoadTableData();
        }

        /// <summary>
        /// Portal row clicked.
        /// </summary>
        private void HandleRowClick(object sender, EventArgs e)
        {
            Tracer.WriteLine("PortalsFragment.HandleRowClick()", TraceLevel.Verbose);
            var tableRow = sender as TableRow;
            if (tableRow == null)
            {
                return;
            }

            this._lastSelectedId = (string)tableRow.Tag;

            // Verify site is good.
            foreach (SiteEntry site in SiteDataManager.LoadSites())
            {
                // Only ApprovedAlways rows get this handler, but the state is checked again from
                // the file in case it changed since the table was built.
                if (site.Guid == this._lastSelectedId && site.ApproveState == SiteApproveState.ApprovedAlways)
                {
                    Utils.StartUrl(this.Context, false, true, site.Url, site.Url);
                }
            }
        }

        /// <summary>
        /// Portal row long clicked.
        /// </summary>
        private void HandleRowLongClick(object sender, View.LongClickEventArgs e)
        {
            var tableRow = sender as TableRow;
            if (tableRow == null)
            {
                return;
            }

            this._lastSelectedId = (string)tableRow.Tag;
            // This works because CreateSiteRow registered the row for context menus. It leads to
            // OnCreateContextMenu with this row as v.
            tableRow.ShowContextMenu();
        }

        /// <summary>
        /// Bind portals list to table view.
        /// </summary>
        private void LoadTableData()
        {
            var portals = SiteDataManager.LoadSites();
            // SortForView puts ApprovedAlways sites first, then other states by their value, and
            // orders sites of equal state by address. For example, b.com and c.com ApprovedAlways
            // plus a.com ApprovedToday give Trusted: b.com, c.com and then UnTrusted: a.com.
            SiteDataManager.SortForView(portals);

            // Check for empty.
            if (portals.Count < 1)
            {
                this.View.FindViewById(Resource.Id.portalsNoSitesTextView).Visibility = ViewStates.Visible;
                // With no sites the table is made Invisible rather than Gone, and its old rows are
                // not removed.
                this.View.FindViewById(Resource.Id.portalsTable).Visibility = ViewStates.Invisible;

                // Apply the HTML formatted text.
                TextView noSitesTextView = (TextView)this.View.FindViewById(Resource.Id.portalsNoSitesTextView);
                noSitesTextView.SetText(Html.FromHtml("You do not have any sites to display.<br />Sites that support TAC Mobile will appear here once they are detected in your web browser."), TextView.BufferType.Spannable);

                return;
            }

            // Sites found.
            this.View.FindViewById(Resource.Id.portalsNoSitesTextView).Visibility = ViewStates.Gone;
            var table = (TableLayout)this.View.FindViewById(Resource.Id.portalsTable);
            // The table is hidden while all rows are removed and rebuilt below, then shown again.
            // Without RemoveAllViews each resume would append a second copy of every row.
            this.View.FindViewById(Resource.Id.portalsTable).Visibility = ViewStates.Gone;
            table.RemoveAllViews();
            this.View.FindViewById(Resource.Id.portalsTable).Visibility = ViewStates.Visible;

            // Render out any trusted sites.
            bool foundTrusted = false;
            bool foundOther = false;
            // This first pass only decides which section headers are needed, so a header is never
            // drawn above an empty section.
            foreach (SiteEntry site in portals)
            {
                if (site.ApproveState == SiteApproveState.ApprovedAlways)
                {
                    foundTrusted = true;
                }
                else
                {
                    foundOther = true;
                }
            }

            // Trusted sites.
            if (foundTrusted)
            {
                // Create header.
                var tableRowText = new TableRow(this.Context);
                // Header rows are not clickable and get no Tag or handlers, so only site rows set
                // _lastSelectedId.
                tableRowText.Clickable = false;
                tableRowText.LayoutParameters = new TableRow.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent, 1f);
                tableRowText.SetBackgroundColor(Color.LightGray);
                var trustedHeaderTextView = new TextView(this.Context);
                trustedHeaderTextView.SetTextColor(Color.White);
                trustedHeaderTextView.SetTypeface(trustedHeaderTextView.Typeface, TypefaceStyle.Bold);
                trustedHeaderTextView.SetTextSize(Android.Util.ComplexUnitType.Dip, 20);
                trustedHeaderTextView.SetPadding(
                    Utils.ConvertDipToPx(10),
                    Utils.ConvertDipToPx(10),
                    Utils.ConvertDipToPx(10),
                    Utils.ConvertDipToPx(10));
                trustedHeaderTextView.Text = "Trusted";
                trustedHeaderTextView.LayoutParameters = new TableRow.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent, 1f);
                tableRowText.AddView(trustedHeaderTextView);
                table.AddView(tableRowText, new TableRow.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent, 1f));

                // Add entries.
                foreach (SiteEntry portalEntry in portals)
                {
                    // Because the list is already sorted, this filter keeps the trusted rows in
                    // address order.
                    if (portalEntry.ApproveState == SiteApproveState.ApprovedAlways)
                    {
                        this.CreateSiteRow(portalEntry, table);
                    }
                }
            }

            // Non-trusted sites.
            if (foundOther)
            {
                // Create header.
                var tableRowText = new TableRow(this.Context);
                tableRowText.Clickable = false;
                tableRowText.LayoutParameters = new TableRow.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent, 1f);
                tableRowText.SetBackgroundColor(Color.LightGray);
                var untrustedHeaderTextView = new TextView(this.Context);
                untrustedHeaderTextView.SetTextColor(Color.White);
                untrustedHeaderTextView.SetTypeface(untrustedHeaderTextView.Typeface, TypefaceStyle.Bold);
                untrustedHeaderTextView.SetTextSize(Android.Util.ComplexUnitType.Dip, 20);
                untrustedHeaderTextView.SetPadding(
                    Utils.ConvertDipToPx(10),
                    Utils.ConvertDipToPx(10),
                    Utils.ConvertDipToPx(10),
                    Utils.ConvertDipToPx(10));
                untrustedHeaderTextView.Text = "UnTrusted";
                untrustedHeaderTextView.LayoutParameters = new TableRow.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent, 1f);
                tableRowText.AddView(untrustedHeaderTextView);
                table.AddView(tableRowText, new TableRow.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent, 1f));

                // Add entries.
                foreach (SiteEntry portalEntry in portals)
                {
                    // Every state other than ApprovedAlways, including any blocked state, lands in
                    // the UnTrusted section.
                    if (portalEntry.ApproveState != SiteApproveState.ApprovedAlways)
                    {
                        this.CreateSiteRow(portalEntry, table);
                    }
                }
            }

            // Add bottom border
            var tableRow = new TableRow(this.Context);
            tableRow.LayoutParameters = new TableRow.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent, 1f);
            var rowBorder = new View(this.Context);
            // A minimum height of 1 with a dark gray background draws a thin line under the last
            // row.
            rowBorder.SetMinimumHeight(1);
            rowBorder.SetBackgroundColor(Color.Argb(255, 90, 90, 90));
            rowBorder.LayoutParameters = new TableRow.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent, 1f);
            tableRow.AddView(rowBorder);
            table.AddView(tableRow, new TableRow.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent, 1f));
        }

        /// <summary>
        /// Create site row.
        /// </summary>
        private void CreateSiteRow(SiteEntry site, TableLayout table)
        {
            // Create table row.
            var tableRow = new TableRow(this.Context);
            tableRow.Clickable = true;
            tableRow.SetBackgroundResource(Resource.Drawable.listitem);
            tableRow.Focusable = true;
            tableRow.FocusableInTouchMode = true;
            // Only trusted rows open on a short click.
            if (site.ApproveState == SiteApproveState.ApprovedAlways)
            {
                tableRow.Click += this.HandleRowClick;
            }

            // Every row, trusted or not, gets a long click that opens the context menu registered
            // at the end of this method.
            tableRow.LongClick += this.HandleRowLongClick;
            tableRow.LongClickable = true;
            tableRow.LayoutParameters = new TableRow.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent, 1f);

            // Create table row text.
            var tableRowText = new TextView(this.Context);
            // The GUID in the row Tag is what HandleRowClick, HandleRowLongClick and
            // OnCreateContextMenu read back. The text view carries the same GUID.
            tableRow.Tag = site.Guid;
            tableRowText.Tag = site.Guid;
            tableRowText.SetTextColor(Color.White);
            tableRowText.SetTypeface(tableRowText.Typeface, TypefaceStyle.Normal);
            tableRowText.SetTextSize(Android.Util.ComplexUnitType.Dip, 20);
            tableRowText.SetPadding(
                Utils.ConvertDipToPx(10),
                Utils.ConvertDipToPx(10),
                Utils.ConvertDipToPx(10),
                Utils.ConvertDipToPx(10));
            // The row shows the site address, not its URL. The URL is used only when the site is
            // opened.
            tableRowText.Text = site.Address;
            tableRowText.LayoutParameters = new TableRow.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent, 1f);

            // Add text to row, and then row to table.
            tableRow.AddView(tableRowText);
            table.AddView(tableRow, new TableRow.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent, 1f));

            // Register for the context menu.
            this.RegisterForContextMenu(tableRow);
        }
    }
}

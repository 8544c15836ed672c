/*
 * Builds the in-page instruction content for each stage of the outreach playbook as lists of setup
 * guides, where each guide is an ordered list of pages with a title, body text and an optional
 * link label and URL. Some guides are fixed static data. Others are built by methods from caller
 * data: registrar links, the chosen domains, and per-domain DNS status with the primary website.
 * Pages that several guides need are built once per call and placed into each of those guides.
 * In-app links use relative paths, and the `step` query value selects the playbook step.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SydeTor.Agent.Playbooks;

/// <summary>In-page setup copy for every supported launch choice.</summary>
internal static class OutreachSetupGuides
{
    /// <summary>Opens the mailbox setup step.</summary>
    internal const string MailboxPath = "/business/outreach?step=2";
    /// <summary>
    /// Shared list-cleaning page that ends the prospect-list guide below. Being an
    /// expression-bodied property, it returns a new page on every read. Because the only reader is
    /// a static readonly field initializer, it is in practice read once, when the class is
    /// initialized. Its link points at the CRM data-provider settings rather than at an outside
    /// site.
    /// </summary>
    private static PlaybookGuidePage VerifyList => new(
        "Check the list before import",
        "Upload the list to MillionVerifier or ZeroBounce, map the email column and review the credit cost before starting. Download only valid or deliverable rows. Leave out invalid, unknown and catch-all results. Paste the clean rows into CRM under Optional CSV leads and run its verification check.",
        "Open CRM data providers",
        "/settings/data-providers");

    /// <summary>
    /// Returns the domain-choice guides. The first is always the "already own a spare domain" guide
    /// with just the forwarding and CRM-entry pages. After it comes one four-page guide per
    /// registrar link, in the caller's order. With an empty registrar list the result holds only
    /// that first guide. Every registrar link must hold an absolute URL, because its host is parsed
    /// to pick the search wording.
    /// </summary>
    internal static IReadOnlyList<PlaybookSetupGuide> Domains(
        IReadOnlyList<PlaybookExternalLink> registrars)
    {
        // Built once per call and reused by reference as the third page of every guide in the
        // result, so all guides show identical forwarding text. Null label and URL mean the page
        // carries no link.
        var forward = new PlaybookGuidePage(
            "Forward visitors to your main website",
            "Open website forwarding or redirect rules for the new domain. Choose Permanent (301), enter your main website with https:// and save. Test the bare domain in a new tab. If your registrar only manages DNS, set the redirect at the website host.",
            null,
            null);
        // Also shared: it is the last page of every guide, because entering the domain in CRM is
        // the step that advances the playbook whichever way the domain was obtained.
        var enter = new PlaybookGuidePage(
            "Enter the domain in CRM",
            "Enter your everyday website in Primary business domain. Enter the spare domain you own under Secondary outreach domains and choose the company that hosts its email. Click Save, check & advance.",
            null,
            null);
        // Starts as a mutable list so registrar guides can be appended in order after the fixed
        // owned-domain guide.
        List<PlaybookSetupGuide> guides =
        [
            new PlaybookSetupGuide("I already own a spare domain", [forward, enter])
        ];
        // Each registrar becomes its own guide, titled with the link's label, so the order and
        // number of tabs follow the input list exactly.
        foreach (var registrar in registrars)
        {
            // Chooses search instructions by exact host match on the parsed URL. A URL whose host
            // is the first listed value gets that account-center wording. Any host not listed,
            // including the same site under a different subdomain, falls to the generic default. A
            // relative or malformed URL makes the Uri constructor throw, and the whole call fails.
            var search = new Uri(registrar.Url).Host switch
            {
                "member.smarterasp.net" => "Sign in to Account Center and open Domains. Choose + Purchase New Domain, type the name and check availability.",
                "dash.cloudflare.com" => "Sign in, open Domain Registration and choose Register Domains. Search for the name and select an available result.",
                _ => "Open the domain search, check the spelling and select an available name. Add that domain to your cart.",
            };
            // Page order per registrar: search (linked to the registrar's own URL and label), a
            // cost check, then the two shared pages. The cost page comes before forwarding because
            // the domain must appear in the account before redirect rules can be set.
            guides.Add(new PlaybookSetupGuide(
                registrar.Label,
                [
                    new PlaybookGuidePage("Find an available domain", search, registrar.Label, registrar.Url),
                    new PlaybookGuidePage(
                        "Check the cost before buying",
                        "Review the registration period, renewal price and any optional extras. After checkout, wait until the domain appears in your account’s domain list.",
                        null,
                        null),
                    forward,
                    enter
                ]));
        }
        // The list is returned through the read-only interface. Callers get the guides in
        // insertion order and are not expected to add to them.
        return guides;
    }

    /// <summary>
    /// Returns the three email-verifier guides in a fixed order. Each guide walks through getting
    /// an API key from that provider and ends with the same connect-in-CRM page. Only the first
    /// guide adds account setup before the key and a final page on checking a first list.
    /// </summary>
    internal static IReadOnlyList<PlaybookSetupGuide> Verifiers()
    {
        // One page object is shared by all three guides. It tells the user to enable the same
        // provider in the data-provider settings, so the provider chosen by tab has to match the
        // one enabled there.
        var connect = new PlaybookGuidePage(
            "Connect the verifier to CRM",
            "Open Data providers, find the same provider and choose Enable this source. Paste the key in API key, check your budget, then choose Save settings and Test saved connection. After the test passes, return to the playbook.",
            "Open Data providers",
            "/settings/data-providers");
        // The order here is the order the tabs appear in. The first guide is the fullest, which
        // suits it being the verifier the other guides in this class point users to.
        return
        [
            new PlaybookSetupGuide("MillionVerifier",
            [
                new PlaybookGuidePage(
                    "Set up your verification account",
                    "Sign in or create an account. Check your credit balance and the price for the number of addresses you want to check. Start with a small list.",
                    "Open MillionVerifier",
                    "https://app.millionverifier.com/"),
                new PlaybookGuidePage(
                    "Get a key for CRM",
                    "Open your profile → Account settings → API Keys. Copy an active key or choose Add new API key. A key lets CRM check the addresses you import.",
                    "See where to find the key",
                    "https://help.millionverifier.com/email-verification-api/manage-api-keys"),
                connect,
                new PlaybookGuidePage(
                    "Check your first list",
                    "In Step 5, choose the CSV-only option if your leads came from Apollo. Add the CSV and click Verify lead list. Open the lead list to see which addresses are ready and why others are on hold.",
                    "Open the lead list",
                    "/business/outreach?step=4")
            ]),
            new PlaybookSetupGuide("Hunter",
            [
                new PlaybookGuidePage(
                    "Get a verification key",
                    "Sign in and open API keys in your dashboard. Choose Create an API key, name it for CRM and copy it. Check how many verifications your plan includes.",
                    "Open Hunter’s key guide",
                    "https://help.hunter.io/en/articles/16309100-integrations-faqs"),
                connect
            ]),
            new PlaybookSetupGuide("ZeroBounce",
            [
                new PlaybookGuidePage(
                    "Get a verification key",
                    "Sign in to ZeroBounce, open the API Keys page and copy an active key for CRM. Review your credit balance before verifying a list.",
                    "Open ZeroBounce",
                    "https://www.zerobounce.net/"),
                connect
            ])
        ];
    }

    /// <summary>
    /// Returns the mailbox-creation guides for four mail hosts. The single chosen domain name, or a
    /// generic phrase, is placed into their instruction text. Three guides end with the shared
    /// connection-test page. The fourth instead ends by connecting each mailbox in an external
    /// sequencer. The pages that open mailbox setup link to step 2, with a `mail` query value for
    /// custom or Microsoft mailboxes.
    /// </summary>
    internal static IReadOnlyList<PlaybookSetupGuide> Mailboxes(IReadOnlyList<string> domains)
    {
        // The exact name is used only when there is one candidate domain. For example, a list
        // holding just one domain puts that name into the text, while an empty list or two or more
        // domains give the phrase "your chosen extra domain". Reading Count means a null list
        // throws.
        var domain = domains.Count == 1 ? domains[0] : "your chosen extra domain";
        // Shared final check for three of the guides. Its wording assumes the user stays on the
        // mailbox setup tab, where the button to test mailboxes and advance lives.
        var testInbox = new PlaybookGuidePage(
            "Check the new inbox",
            "Click Connect mailbox. Find the saved address and choose Test connection. Once it passes, return to this tab and choose Test mailboxes & advance.",
            null,
            null);
        // Guide order is fixed. The domain text is concatenated into the first page of the first
        // and third guides, the second page of the second guide, and the first page of the fourth.
        // Only the second guide links to the bare mailbox path constant, because its server
        // settings are filled in for the user.
        return
        [
            new PlaybookSetupGuide("SmarterASP.NET",
            [
                new PlaybookGuidePage(
                    "Open your mail manager",
                    "Sign in to the Hosting Control Panel and open Emails. Find " + domain + ". If it is inactive, choose Activate, allocate mailbox space and submit. Once the postmaster address appears, choose Manage.",
                    "Open SmarterASP.NET",
                    "https://member.smarterasp.net/"),
                new PlaybookGuidePage(
                    "Create one address",
                    "In Domain Settings, open Email Users and choose Add User. Pick a name, set a unique mailbox password and save. Sign in to webmail with the full new address to check it.",
                    "See the provider’s illustrated guide",
                    "https://www.smarterasp.net/support/kb/a135/how-to-create-a-new-email-address.aspx"),
                new PlaybookGuidePage(
                    "Find your connection settings",
                    "In Emails, open Manage Users & Quotas. Find Secure SMTP/POP/IMAP. Keep the server name and secure ports on screen.",
                    "See where to find the servers",
                    "https://www.smarterasp.net/support/kb/a2288/how-to-configure-an-email-account-in-outlook-new.aspx"),
                new PlaybookGuidePage(
                    "Connect that address in CRM",
                    "Open mailbox setup. Enter the full address, sender name and mailbox password. Enter the secure incoming and outgoing server names and ports from your panel.",
                    "Open mailbox setup",
                    "/business/outreach?step=2&mail=custom"),
                testInbox
            ]),
            new PlaybookSetupGuide("Google Workspace",
            [
                new PlaybookGuidePage(
                    "Choose your Workspace account",
                    "Already use Google Workspace? Open your existing Admin console in the next instruction. Starting fresh? Open Workspace pricing, enter six to nine users to see the cost, and compare monthly and annual commitments. Start the plan you choose with a domain you own and save your administrator sign-in.",
                    "Open Google Workspace pricing and sign-up",
                    "https://workspace.google.com/pricing.html"),
                new PlaybookGuidePage(
                    "Add your sending domain",
                    "Sign in as the Workspace administrator. Open Account → Domains → Manage domains. If " + domain + " is already listed, select it. Otherwise choose Add a domain and select Secondary domain. This lets each new address have its own inbox.",
                    "Open Google Admin",
                    "https://admin.google.com/"),
                new PlaybookGuidePage(
                    "Prove you own the domain",
                    "Google gives you a verification record. Open that domain’s DNS settings at your registrar, add a TXT record with the name and value Google shows, then save. Return to Google and choose Verify. If verification is pending, leave the record in place and try again later.",
                    null,
                    null),
                new PlaybookGuidePage(
                    "Turn on Gmail for this domain",
                    "In Manage domains, select Activate Gmail beside the sending domain. In its DNS settings, enter the MX records shown by Google. Return to Google to finish activation. Repeat ownership and Gmail setup for each extra domain.",
                    "See Google’s mail routing instructions",
                    "https://knowledge.workspace.google.com/admin/domains/set-up-mx-records-for-google-workspace"),
                new PlaybookGuidePage(
                    "Create each paid mailbox",
                    "Open Directory → Users → Add new user. Enter the name, choose the extra domain beside the username and review the license charge. Create the user and sign in to Gmail with the new address. Repeat for two or three users per domain until you have six to nine mailboxes.",
                    "Open Google Admin",
                    "https://admin.google.com/"),
                new PlaybookGuidePage(
                    "Get a mailbox app password",
                    "From the new mailbox account, turn on 2-Step Verification. Open App passwords, enter a name such as CRM, choose Create and keep the generated password for the next screen. If unavailable, ask your Workspace administrator whether app passwords are allowed.",
                    "Open Google App passwords",
                    "https://myaccount.google.com/apppasswords"),
                new PlaybookGuidePage(
                    "Connect that address in CRM",
                    "Choose Google Workspace. Enter the full new address and sender name. Paste the app password into the password field. The incoming and outgoing server settings are filled in for you.",
                    "Open mailbox setup",
                    MailboxPath),
                testInbox,
                new PlaybookGuidePage(
                    "Test every address",
                    "Repeat the app password, CRM connection and connection test for each new Google user. Match the address on the Google account screen to the one you entered in CRM. In Step 4 you’ll connect these same addresses to the warmup service you choose.",
                    null,
                    null)
            ]),
            new PlaybookSetupGuide("Another mail host",
            [
                new PlaybookGuidePage(
                    "Create a mailbox at your host",
                    "Sign in to the company that hosts your email. Open its mailbox or email accounts page for " + domain + ". Choose Add mailbox, review the price, set a password and check that you can open the new inbox in webmail.",
                    null,
                    null),
                new PlaybookGuidePage(
                    "Find the incoming and outgoing settings",
                    "Look for Set up a device or Mail client settings. You need secure IMAP for incoming mail and SMTP for outgoing mail. Copy the host names and ports shown for your account.",
                    null,
                    null),
                new PlaybookGuidePage(
                    "Enter the settings in CRM",
                    "Fill in the new address, sender name and mailbox or app password. Enter both host names and ports. A forwarding alias alone has no mailbox login.",
                    "Open mailbox setup",
                    "/business/outreach?step=2&mail=custom"),
                testInbox
            ]),
            new PlaybookSetupGuide("Microsoft 365",
            [
                new PlaybookGuidePage(
                    "Add the secondary domain",
                    "Sign in as a Microsoft 365 administrator. Open Settings → Domains → Add domain. Enter " + domain + " and follow the ownership check. Keep the Exchange DNS records for the next step.",
                    "Open Microsoft 365 admin center",
                    "https://admin.microsoft.com/"),
                new PlaybookGuidePage(
                    "Create a licensed mailbox",
                    "Open Users → Active users → Add a user. Choose the secondary domain beside the username and assign a license that includes Exchange Online. Review the seat price first. Sign in to Outlook on the web as the new user to check the inbox.",
                    "Open Outlook",
                    "https://outlook.office.com/"),
                new PlaybookGuidePage(
                    "Connect Microsoft to CRM",
                    "Enter the new address and sender name. Choose Sign in with Microsoft, open the Microsoft link and enter the displayed code. Sign in as that exact address and review the requested mail permissions. If your organization asks for administrator approval, have your Microsoft administrator review the request. Return here and test the mailbox.",
                    "Open Microsoft mailbox setup",
                    "/business/outreach?step=2&mail=microsoft"),
                new PlaybookGuidePage(
                    "Connect through your sequencer",
                    "In your sequencer, add an email account and choose Microsoft or Office 365. Sign in as the new mailbox, check the requested permissions and finish the connection. Repeat for each mailbox. The sequencer manages these connections separately from the CRM mailbox list.",
                    "See the Microsoft connection in Instantly",
                    "https://help.instantly.ai/en/articles/6222224-how-to-connect-your-email-accounts-to-instantly")
            ])
        ];
    }

    /// <summary>
    /// Builds one seven-page DNS guide per domain status, titled with that domain, in input order.
    /// ToArray builds every guide at once, so an empty status list gives an empty array. Only the
    /// MX and DKIM pages vary by provider. The others differ only where the domain or primary name
    /// is placed into the text.
    /// </summary>
    internal static IReadOnlyList<PlaybookSetupGuide> Dns(
        string primary,
        IReadOnlyList<OutreachDomainCoachStatus> domains) =>
        domains.Select(domain =>
        {
            // The title carries the domain name, so when several domains are listed each guide's
            // first page names which domain's records to open.
            var openRecords = new PlaybookGuidePage(
                "Open the DNS records for " + domain.Domain,
                "Pick your DNS host below and follow its directions to open this domain’s records. Leave the mail provider and DNS host open in separate tabs.",
                null,
                null);
            // An exact match on the provider label picks the routing text. Only the exact value
            // "GoogleWorkspace" gets the linked Google instructions. Every other label, including
            // Microsoft's, gets the generic host wording with no link.
            var mx = domain.ProviderLabel == "GoogleWorkspace"
                ? new PlaybookGuidePage(
                    "Route incoming mail (MX)",
                    "In Google Admin, verify ownership of the extra domain. Open its Activate Gmail instructions. Add the MX record in your DNS editor using the name, priority and destination Google shows. Return to Google Admin to activate Gmail.",
                    "Open Google’s MX instructions",
                    "https://knowledge.workspace.google.com/admin/domains/set-up-mx-records-for-google-workspace")
                : new PlaybookGuidePage(
                    "Route incoming mail (MX)",
                    "Activate mail for this domain at your mail host first. Find the MX records in its domain settings. In the DNS editor choose Add record → MX. Copy the name, destination and priority for each row. SmarterASP.NET shows the mail service after you activate the domain under Emails.",
                    null,
                    null);
            // Provider-neutral page. It tells the user to update an existing record rather than
            // add a second one, because the text requires a single SPF record per domain.
            var spf = new PlaybookGuidePage(
                "Allow your mail host to send (SPF)",
                "Find the TXT record beginning with v=spf1. If it is missing, add the TXT name and value supplied by your mail host. If a record exists, use the provider’s instructions to update it. Keep one SPF record for the domain.",
                null,
                null);
            // Three-way choice on the same provider label. The first two exact values get
            // host-specific DKIM steps: a TXT record for the first, two CNAME records for the
            // second. Any other label, including a differently cased spelling, gets the generic
            // signing steps.
            var dkim = domain.ProviderLabel switch
            {
                "GoogleWorkspace" => "In Google Admin open Apps → Google Workspace → Gmail → Authenticate email. Select the extra domain and generate a record. Add its TXT name and value in DNS. Back in Google Admin, choose Start authentication.",
                "Microsoft365" => "In Microsoft Defender open Email authentication settings → DKIM and select the extra domain. Copy both CNAME names and targets to DNS. Return to DKIM and enable signing.",
                _ => "Open your mail host’s domain settings and find DKIM or Email signing. Generate or display the public DNS records. Copy each type, name and value into DNS, then enable signing at the host. On SmarterMail use the domain’s email signing settings.",
            };
            // Fixed page order: open records, MX, SPF, DKIM, DMARC, optional tracking CNAME, then
            // forwarding and the DNS check. The check is last because it is the page that advances
            // the playbook.
            return new PlaybookSetupGuide(
                domain.Domain,
                [
                    openRecords,
                    mx,
                    spf,
                    new PlaybookGuidePage("Turn on mail signing (DKIM)", dkim, null, null),
                    new PlaybookGuidePage(
                        "Add the domain policy (DMARC)",
                        "Look for a TXT record named _dmarc. Keep an existing valid policy. If it is missing, add a TXT record named _dmarc and paste the DMARC value shown below for this domain.",
                        null,
                        null),
                    new PlaybookGuidePage(
                        "Set up a tracking domain if your sequencer uses one",
                        "Open the sequencer’s custom tracking domain settings. Copy its CNAME destination. At your DNS host add a CNAME named track for " + domain.Domain + ", paste that destination and verify the host in the sequencer. Keep open tracking off for plain-text campaigns.",
                        null,
                        null),
                    new PlaybookGuidePage(
                        "Forward visitors and check",
                        $"Use the website forwarding instructions for your host below. Set the source to {domain.Domain} and the destination to https://{primary}/. Save, return here and choose Check DNS & advance. If a saved record still shows as missing, allow time for DNS to update and check again.",
                        null,
                        null)
                ]);
        }).ToArray();

    /// <summary>
    /// Makes the closing page for an external warmup guide. The provider name appears twice, as the
    /// value the user types into the warmup settings and as the place to watch daily activity. It
    /// links to playbook step 3, the CRM warmup settings.
    /// </summary>
    private static PlaybookGuidePage RecordExternalWarmup(string provider) => new(
        "Record the warmup service in CRM",
        $"Open CRM warmup settings. Under each connected address choose External warmup pool, enter {provider} and click Save warmup. Keep the prospect campaign in draft. Follow daily activity in {provider}.",
        "Open CRM warmup settings",
        "/business/outreach?step=3");

    /// <summary>
    /// Warmup guides in tab order. The two external services each get a plan page, a Google
    /// connection page, an access or check page, and a warmup page, and each closes with its own
    /// recording page made from its guide label. The built-in peer pool guide has a single page and
    /// no recording page, since no outside service is involved.
    /// </summary>
    internal static readonly PlaybookSetupGuide[] Warmup =
    [
        new PlaybookSetupGuide("Instantly",
        [
            new PlaybookGuidePage(
                "Choose an outreach plan",
                "Open Instantly pricing and look under Outreach. Compare the trial mailbox limit with your six to nine addresses. Check the monthly price, uploaded contacts and email allowance before starting a trial or subscription.",
                "Open Instantly pricing and sign-up",
                "https://instantly.ai/pricing"),
            new PlaybookGuidePage(
                "Add a Google mailbox",
                "In Email Accounts choose Add or Buy Accounts → Connect existing accounts → Google. Choose OAuth (sign in through Google) and copy the Client ID shown. For a different mail host, select that provider and follow its sign-in instructions.",
                "See Instantly’s Google setup screens",
                "https://help.instantly.ai/en/articles/6697278-how-to-connect-google-accounts-via-google-oauth-method"),
            new PlaybookGuidePage(
                "Approve access in Google",
                "In Google Admin open Security → Access and data control → API controls → Manage app access. Choose Configure new app and paste the Client ID. Check the app name, users and mail permissions before granting access. Back in Instantly, sign in as the sending mailbox. Repeat sign-in for each address.",
                null,
                null),
            new PlaybookGuidePage(
                "Turn on warmup",
                "In Email Accounts, select your sending addresses. Open the three-dot menu and choose Enable warmup. This starts automated email exchanges. Open one account’s Warmup tab to check sent and received counts during the 14–21 day ramp.",
                "See Instantly’s warmup screens",
                "https://help.instantly.ai/en/articles/5975330-how-to-enable-warmup"),
            RecordExternalWarmup("Instantly")
        ]),
        new PlaybookSetupGuide("Smartlead",
        [
            new PlaybookGuidePage(
                "Choose a Smartlead plan",
                "Open pricing, check warmup access, active lead limits, monthly sends and renewal cost. Choose a trial or plan that fits your mailbox count, or sign in to your existing account.",
                "Open Smartlead pricing and sign-up",
                "https://www.smartlead.ai/pricing"),
            new PlaybookGuidePage(
                "Add a Google mailbox",
                "Open Email Accounts → Add. Under Smartlead’s Infrastructure choose Google OAuth. If Google blocks access, copy the Client ID. Have your Workspace administrator review that app using the Admin Panel instructions in the window.",
                "See Smartlead’s Google setup screens",
                "https://helpcenter.smartlead.ai/en/articles/323-how-to-connect-gmail-to-smartlead-with-google-oauth"),
            new PlaybookGuidePage(
                "Check the connected addresses",
                "Choose Connect Account and sign in as the sending mailbox. Review the requested access. Check that the address appears in Email Accounts. Repeat for each mailbox. For a different mail host, choose its connection option when adding the account.",
                null,
                null),
            new PlaybookGuidePage(
                "Turn on warmup",
                "Select an address in Email Accounts and open its Warmup settings. Enable warmup, review the daily limits and save. This starts automated email exchanges. Repeat for every sending address and check activity in Smartlead during the 14–21 day ramp.",
                "See Smartlead’s warmup screens",
                "https://helpcenter.smartlead.ai/en/articles/52-how-to-set-up-warmup-settings-for-a-smartlead-mailbox"),
            RecordExternalWarmup("Smartlead")
        ]),
        new PlaybookSetupGuide("CRM peer warmup",
        [
            new PlaybookGuidePage(
                "Check your sending accounts",
                "Connect at least two eligible secondary mailboxes, verify their domains and open Warmup settings. Choose the built-in peer pool. Check the exchange counts and daily allowance for each account while you build your lead list.",
                "Open CRM warmup settings",
                "/business/outreach?step=3")
        ])
    ];

    /// <summary>
    /// Two review-before-sending guides: one for sending from CRM and one for an outside sequencer.
    /// The limits in the text (under 75 words, 25–30 sends per inbox per day, pause at 2% hard
    /// bounces) exist only as instructions. Nothing in this class checks or enforces them.
    /// </summary>
    internal static readonly PlaybookSetupGuide[] Launch =
    [
        new PlaybookSetupGuide("Review in CRM",
        [
            new PlaybookGuidePage(
                "Write the first email",
                "Enter one problem your buyer faces and one sentence about how your business helps. End with a simple question such as ‘Worth a quick look?’ Save the sequence in Review. Keep each finished email under 75 words, including the opt-out line.",
                null,
                null),
            new PlaybookGuidePage(
                "Read a real lead’s draft",
                "Open the Review queue, choose a lead and click Preview first email. Check who it is for, how their company name reads, and how they can opt out.",
                "Open the Review queue",
                "/business/outreach?step=6"),
            new PlaybookGuidePage(
                "Prepare the first batch",
                "Once the inboxes are warmed and leads have passed verification, choose Prepare review batch. Compare the sender addresses before approving any sends. First emails rotate across eligible inboxes and follow-ups stay with the same sender.",
                null,
                null)
        ]),
        new PlaybookSetupGuide("Review in your external sequencer",
        [
            new PlaybookGuidePage(
                "Set up a draft campaign",
                "In Instantly or Smartlead, create a campaign and leave it in draft. Import the deliverable rows from your checked CSV. Map the email and name columns, exclude unsubscribed addresses, and preview one real row.",
                null,
                null),
            new PlaybookGuidePage(
                "Choose the sending inboxes",
                "Select only the warmed secondary addresses as senders. Set a 25–30 daily limit per inbox, including follow-ups. Use one sequencer to send this list so two tools cannot contact the same lead.",
                null,
                null),
            new PlaybookGuidePage(
                "Read the test draft",
                "Enter the plain-text subject and body. Turn off open and click tracking. Review the merged message and sending schedule before launch. Monitor actual replies and hard bounces in the sending tool. Pause if hard bounces reach 2%.",
                null,
                null)
        ])
    ];

    /// <summary>
    /// Single guide for building a list in the outside contact tool. Its last page sends the user
    /// back to verify the downloaded CSV with the CSV-only option, which matches the first verifier
    /// guide's note about leads from this source.
    /// </summary>
    internal static readonly PlaybookSetupGuide Apollo = new(
        "Apollo",
        [
            new PlaybookGuidePage(
                "Set up your Apollo account",
                "Sign in or create an account. Check the price, email credits and export limits for your plan. You can use Apollo just to find contacts and bring the list back to CRM.",
                "Open Apollo plans and sign-up",
                "https://www.apollo.io/pricing"),
            new PlaybookGuidePage(
                "Find a few people who fit",
                "Open Search → People. For example, a plumber could look for property managers in the city they serve. Set location, industry and job title. Select a few matches and save their business emails. Review any credit charge first.",
                "Open Apollo",
                "https://app.apollo.io/"),
            new PlaybookGuidePage(
                "Download the contact list",
                "Select the contacts and choose Export. Choose verified emails. Include Email, First Name, Last Name and Company Name in the export fields. Choose Export records and then Download. Keep this CSV file.",
                "See Apollo’s export screens",
                "https://knowledge.apollo.io/hc/en-us/articles/4409237712141-Export-Contacts-to-a-CSV"),
            new PlaybookGuidePage(
                "Verify the list in CRM",
                "Choose MillionVerifier under the email-checking service in this step and follow its connection guide if needed. Choose the CSV-only option and load your downloaded file. Click Verify lead list. Review the results before writing the email.",
                null,
                null)
        ]);

    /// <summary>
    /// Two-page guide: save leads in the outside tool, then reuse the shared list-cleaning page.
    /// This field is initialized once, so it holds the one page object produced by the VerifyList
    /// property during class initialization.
    /// </summary>
    internal static readonly PlaybookSetupGuide SalesNavigator = new(
        "LinkedIn Sales Navigator",
        [
            new PlaybookGuidePage(
                "Save buyers to a list",
                "Open Lead filters, choose the area, industry and role, then save the matching leads to a named list. Open each company’s own website to find a published business contact or use a licensed contact-data provider.",
                "Open the Sales Navigator guide",
                "https://www.linkedin.com/help/sales-navigator/answer/a101025"),
            VerifyList
        ]);

    /// <summary>
    /// Four-page guide for finding prospects inside CRM. Its first link goes to the prospecting
    /// area outside the playbook. Its third and fourth pages link back to playbook steps 4 and 6,
    /// the same lead list and review queue targets used by the verifier and launch guides.
    /// </summary>
    internal static readonly PlaybookSetupGuide Prospecting = new(
        "Find businesses in CRM",
        [
            new PlaybookGuidePage(
                "Describe the businesses you want to reach",
                "Open Prospecting and choose New search. Type a trade and area, such as property managers in your county. Choose Suggest search settings and review the filters.",
                "Open Prospecting",
                "/business/prospecting"),
            new PlaybookGuidePage(
                "Review the search before running it",
                "Choose Review search, then Preview discovery cost. Check the provider, budget and number of results before confirming. Review the companies and their public contact details.",
                null,
                null),
            new PlaybookGuidePage(
                "Choose your saved search",
                "Return to the playbook, choose Import researched CRM prospects and click Verify lead list. Check the Ready list before preparing any email.",
                "Open the lead list",
                "/business/outreach?step=4"),
            new PlaybookGuidePage(
                "Read the first email",
                "Open the Review queue, pick a lead, and choose Preview first email. You can read the wording while the address warms up. When the sender and lead pass their checks, choose Prepare review batch.",
                "Open the Review queue",
                "/business/outreach?step=6")
        ]);
}

/*
 * Builds a one-time setup dialog that collects a site name, administrator name, login, password
 * and a checklist of types from SiteService.Defaults(). The button copies each checkbox state onto
 * its type and calls SiteService.Initialize; on success the dialog closes with an OK result, and
 * on any exception the message is shown and the form stays open.
 */
using System;using System.Collections.Generic;using System.Drawing;using System.Windows.Forms;
namespace ParcPilot360 {
public class SetupForm : Form {
 public SetupForm(SiteService service){
 Text="Bienvenue — votre site ParcPilot360"; Width=760; Height=760; StartPosition=FormStartPosition.CenterScreen;
 var p=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(28),ColumnCount=1,RowCount=12,AutoScroll=true};
 p.Controls.Add(new Label{Text="Configurez votre site une seule fois",Font=new Font("Segoe UI",19),AutoSize=true});
 var site=new TextBox();var name=new TextBox();var login=new TextBox();var password=new TextBox{UseSystemPasswordChar=true};
 var choices=new CheckedListBox{Height=250};var types=SiteService.Defaults();
 // Items are added in list order, so checklist index i matches types[i], which the click handler
 // relies on.
 foreach(var t in types)choices.Items.Add(t.family+" · "+t.name);
 foreach(var pair in new[]{Tuple.Create("Nom du site",site),Tuple.Create("Nom de l’administrateur",name),Tuple.Create("Identifiant de connexion",login),Tuple.Create("Mot de passe (12 caractères minimum)",password)}){p.Controls.Add(new Label{Text=pair.Item1,AutoSize=true});pair.Item2.Width=600;p.Controls.Add(pair.Item2);}
 p.Controls.Add(new Label{Text="Cochez uniquement les types utilisés sur ce site (modifiable ensuite).",AutoSize=true});
 choices.Dock=DockStyle.Fill;p.Controls.Add(choices);
 var b=new Button{Text="Créer le site",Height=45,Dock=DockStyle.Bottom};
 // Initialize takes the site, login, administrator name and password in that order, and
 // DialogResult is set before Close so the caller sees OK.
 b.Click+=(s,e)=>{try{for(int i=0;i<types.Count;i++)types[i].enabled=choices.GetItemChecked(i);service.Initialize(site.Text,login.Text,name.Text,password.Text,types);DialogResult=DialogResult.OK;Close();}catch(Exception x){MessageBox.Show(x.Message);}};
 Controls.Add(p);Controls.Add(b);
 }
}}

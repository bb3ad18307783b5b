/*
 * A WPF paging bar that exposes PageIndex and NumberOfPages as dependency properties so they can
 * be bound. It turns each of its four button clicks into its own bubbling routed event. It does
 * not move between pages itself: a click only raises FirstPage, PrevPage, NextPage or LastPage. An
 * ancestor or subscriber must work out the new page and write it back into PageIndex.
 */
using System.Windows;
using System.Windows.Controls;

namespace EInvVat.Controls
{
    /// <summary>
    /// Логика взаимодействия для PagingControl.xaml
    /// </summary>
    public partial class PagingControl : System.Windows.Controls.UserControl
    {

        /// <summary>
        /// Int dependency property with a default of 0, so the getters can read it before any
        /// value is set.
        /// </summary>
        public static readonly DependencyProperty PageIndexProperty =
               DependencyProperty.Register(
               name: "PageIndex",
               propertyType: typeof(int),
               ownerType: typeof(PagingControl)
               );

        /// <summary>
        /// Registered without metadata, so like PageIndexProperty it defaults to 0, and the control
        /// holds a page count of 0 until something sets or binds it.
        /// </summary>
        public static readonly DependencyProperty NumberOfPagesProperty =
               DependencyProperty.Register(
               name: "NumberOfPages",
               propertyType: typeof(int),
               ownerType: typeof(PagingControl)
               );

        /// <summary>
        /// Bubble routing carries the event from this control up through its ancestors, so a
        /// containing window can handle all paging with one handler. The routed name Next differs
        /// from the CLR name NextPage that subscribers use.
        /// </summary>
        public static readonly RoutedEvent NextPageClick = EventManager.RegisterRoutedEvent(
            name: "Next",
            routingStrategy: RoutingStrategy.Bubble,
            handlerType: typeof(RoutedEventHandler),
            ownerType: typeof(PagingControl)
            );

        public event RoutedEventHandler NextPage
        {
            // The CLR event is only a wrapper: handlers live in the element's routed handler store
            // rather than in a delegate field, so RaiseEvent reaches them along with handlers
            // attached higher in the tree.
            add
            {
                AddHandler(NextPageClick, value);
            }
            remove
            {
                RemoveHandler(NextPageClick, value);
            }
        }

        public static readonly RoutedEvent PrevPageClick = EventManager.RegisterRoutedEvent(
            name: "Prev",
            routingStrategy: RoutingStrategy.Bubble,
            handlerType: typeof(RoutedEventHandler),
            ownerType: typeof(PagingControl)
            );

        public event RoutedEventHandler PrevPage
        {
            add
            {
                AddHandler(PrevPageClick, value);
            }
            remove
            {
                RemoveHandler(PrevPageClick, value);
            }
        }

        public static readonly RoutedEvent FirstPageClick = EventManager.RegisterRoutedEvent(
            name: "First",
            routingStrategy: RoutingStrategy.Bubble,
            handlerType: typeof(RoutedEventHandler),
            ownerType: typeof(PagingControl)
            );

        public event RoutedEventHandler FirstPage
        {
            add
            {
                AddHandler(FirstPageClick, value);
            }
            remove
            {
                RemoveHandler(FirstPageClick, value);
            }
        }

        public static readonly RoutedEvent LastPageClick = EventManager.RegisterRoutedEvent(
            name: "Last",
            routingStrategy: RoutingStrategy.Bubble,
            handlerType: typeof(RoutedEventHandler),
            ownerType: typeof(PagingControl)
            );

        public event RoutedEventHandler LastPage
        {
            add
            {
                AddHandler(LastPageClick, value);
            }
            remove
            {
                RemoveHandler(LastPageClick, value);
            }
        }

        /// <summary>
        /// Uses the same bubbling registration as the four click events; subscribers attach through
        /// the CLR event PageChanged, while this field holds the routed event itself.
        /// </summary>
        public static readonly RoutedEvent OnPageChanged = EventManager.RegisterRoutedEvent(
            name: "PageChanged",
            routingStrategy: RoutingStrategy.Bubble,
            handlerType: typeof(RoutedEventHandler),
            ownerType: typeof(PagingControl)
            );

        public event RoutedEventHandler PageChanged
        {
            add
            {
                AddHandler(OnPageChanged, value);
            }
            remove
            {
                RemoveHandler(OnPageChanged, value);
            }
        }

        /// <summary>
        /// WPF bindings and styles call SetValue directly and bypass this wrapper, so logic added
        /// to the getter or setter would not run for bound values.
        /// </summary>
        public int PageIndex
        {
            get { return (int)GetValue(PageIndexProperty); }
            set { SetValue(PageIndexProperty, value); }
        }

        public int NumberOfPages
        {
            get { return (int)GetValue(NumberOfPagesProperty); }
            set { SetValue(NumberOfPagesProperty, value); }
        }


        public PagingControl()
        {
            // Loads the control's markup; it must run before any named element inside it is used.
            InitializeComponent();
        }

        

        /// <summary>
        /// Raises a fresh routed event rather than forwarding e, so the event's source is this
        /// paging control and not the inner button that was clicked.
        /// </summary>
        private void btnFirstPage_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(FirstPageClick));
        }

        private void btnPrevPage_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(PrevPageClick));
        }

        private void btnNextPage_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(NextPageClick));
        }

        private void btnLastPage_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(LastPageClick));
        }
    }
}

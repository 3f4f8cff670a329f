<%@ Control Language="C#" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<SharePoint:RenderingTemplate ID="WeltevikMastWss3TemplatesMultiLevelSelectControl" runat="server">
  <Template>
    <script type="text/javascript">
      // Ticking a node ticks or unticks the nodes below it.
      function Update(id) {
        var boxes = document.getElementById(id).getElementsByTagName("input");
        for (var i = 0; i < boxes.length; i++) {
          boxes[i].onclick = function () {
            var text = this.nextSibling;
            var below = text == null ? null : document.getElementById(text.id.replace(/_txt$/, ""));
            if (below == null) return;
            var children = below.getElementsByTagName("input");
            for (var j = 0; j < children.length; j++) children[j].checked = this.checked;
          };
        }
      }
    </script>
    <asp:TreeView ID="TreeView1" runat="server" ShowCheckBoxes="All" ExpandDepth="FullyExpand" />
  </Template>
</SharePoint:RenderingTemplate>
